/*
 * Holds the SQL scripts, as raw string constants, that Db runs in full. Annuaire and Te build
 * every table of a new file, and TeV2 is the single step from Te version 1 to 2. Te already
 * declares the column that TeV2 adds, so Te matches the latest version; a new file must never go
 * through TeV2, where the ALTER would fail on a duplicate column. Tables are linked only by id
 * columns and indexes, with no declared foreign keys, so SQLite neither checks references nor
 * cascades deletes between them.
 */
namespace ScolarTE.Data;

/// <summary>
/// Schémas permanents des deux bases SQLite.
/// L'annuaire reprend la structure historique de SCOLAR-EXCEL, afin que le fichier
/// généré et la nouvelle version de SCOLAR-EXCEL restent directement compatibles.
/// </summary>
internal static class Schema
{
    /// <summary>
    /// The tiers table is keyed by the text id_tiers. The bancaire, liens and creances tables point
    /// back to tiers through plain text ids, and those ids are indexed for lookups by tiers, élève
    /// or responsable. No constraint stops orphan rows, or several bank or link rows for the same
    /// tiers. Amounts are stored as INTEGER, and every other field is free text.
    /// </summary>
    public const string Annuaire = """

        CREATE TABLE tiers (
            id_tiers      TEXT PRIMARY KEY,
            nom           TEXT,
            prenom        TEXT,
            civilite      TEXT,
            adresse1      TEXT,
            adresse2      TEXT,
            adresse3      TEXT,
            code_postal   TEXT,
            ville         TEXT,
            tel_fixe      TEXT,
            tel_travail   TEXT,
            tel_portable  TEXT,
            courriel      TEXT
        );

        CREATE TABLE bancaire (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_tiers        TEXT,
            banque          TEXT,
            bic             TEXT,
            iban            TEXT
        );
        CREATE INDEX ix_bancaire_tiers ON bancaire(id_tiers);

        CREATE TABLE liens (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_eleve        TEXT,
            id_responsable  TEXT,
            numero_opale    TEXT,
            etat            TEXT
        );
        CREATE INDEX ix_liens_eleve ON liens(id_eleve);
        CREATE INDEX ix_liens_resp  ON liens(id_responsable);

        CREATE TABLE creances (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            reference        TEXT,
            piece            TEXT,
            objet            TEXT,
            compte           TEXT,
            exercice         TEXT,
            id_eleve         TEXT,
            id_responsable   TEXT,
            montant_du       INTEGER,
            montant_initial  INTEGER,
            echeance         TEXT,
            eleve_nom        TEXT,
            eleve_prenom     TEXT,
            numero_opale     TEXT
        );
        CREATE INDEX ix_creances_eleve ON creances(id_eleve);

        """;

    /// <summary>
    /// Several columns are declared UNIQUE, so inserting a duplicate fails: an identifiant in
    /// utilisateurs, a reference in titres, an id_titre in titre_archives (a titre can be archived
    /// only once) and an (id_eleve, id_responsable) pair in rattachements. New utilisateurs default
    /// to role 'Utilisateur' and actif 1, and new debtors default to ordre 0. The titres table
    /// stores its own copy of the établissement and élève fields next to etab_id, so reading an
    /// issued titre needs no join to etablissements. Its statut is free text with no default or
    /// check.
    /// </summary>
    public const string Te = """

        CREATE TABLE utilisateurs (
            id                   INTEGER PRIMARY KEY AUTOINCREMENT,
            identifiant          TEXT NOT NULL UNIQUE,
            mot_de_passe_hash    TEXT NOT NULL,
            nom                  TEXT,
            role                 TEXT NOT NULL DEFAULT 'Utilisateur',
            actif                INTEGER NOT NULL DEFAULT 1
        );

        -- Un établissement = un EPLE du groupement comptable. Contient à la fois les
        -- coordonnées de l'établissement, les deux signataires (ordonnateur + comptable
        -- public), le bloc « comptable en charge du recouvrement » et les moyens de
        -- règlement. Toutes ces données sont copiées dans le TE au moment de son émission.
        CREATE TABLE etablissements (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            numero_opale        TEXT,
            intitule            TEXT,
            adresse             TEXT,
            code_postal         TEXT,
            commune             TEXT,
            telephone           TEXT,
            email               TEXT,
            actif               INTEGER NOT NULL DEFAULT 1,
            -- Signataires
            ord_nom             TEXT,
            ord_fonction        TEXT,
            cp_nom              TEXT,
            cp_fonction         TEXT,
            lieu_signature      TEXT,
            -- Comptable en charge du recouvrement
            rec_nom             TEXT,
            rec_service         TEXT,
            rec_adresse         TEXT,
            rec_code_postal     TEXT,
            rec_commune         TEXT,
            rec_telephone       TEXT,
            rec_email           TEXT,
            -- Moyens de règlement
            reg_ordre_cheque    TEXT,
            reg_intitule_compte TEXT,
            reg_iban            TEXT,
            reg_bic             TEXT,
            reg_caisse          TEXT,
            logo                BLOB
        );

        CREATE TABLE titres (
            id                   INTEGER PRIMARY KEY AUTOINCREMENT,
            reference            TEXT NOT NULL UNIQUE,
            date_creation        TEXT,
            statut               TEXT,
            id_createur          INTEGER,
            exercice_origine     TEXT,
            imputation           TEXT,
            -- Établissement figé
            etab_id              INTEGER,
            etab_numero_opale    TEXT,
            etab_intitule        TEXT,
            etab_adresse         TEXT,
            etab_code_postal     TEXT,
            etab_commune         TEXT,
            etab_telephone       TEXT,
            etab_email           TEXT,
            etab_ord_nom         TEXT,
            etab_ord_fonction    TEXT,
            etab_cp_nom          TEXT,
            etab_cp_fonction     TEXT,
            etab_lieu_signature  TEXT,
            etab_rec_nom         TEXT,
            etab_rec_service     TEXT,
            etab_rec_adresse     TEXT,
            etab_rec_code_postal TEXT,
            etab_rec_commune     TEXT,
            etab_rec_telephone   TEXT,
            etab_rec_email       TEXT,
            etab_reg_ordre_cheque   TEXT,
            etab_reg_intitule_compte TEXT,
            etab_reg_iban        TEXT,
            etab_reg_bic         TEXT,
            etab_reg_caisse      TEXT,
            -- Élève (référence à rappeler)
            eleve_id_tiers       TEXT,
            eleve_nom            TEXT,
            eleve_prenom         TEXT
        );
        CREATE INDEX ix_titres_etab ON titres(etab_id);
        CREATE INDEX ix_titres_eleve ON titres(eleve_id_tiers);

        -- Débiteurs solidaires (1 ou 2 par titre — les responsables de l'élève).
        CREATE TABLE titre_debiteurs (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_titre        INTEGER NOT NULL,
            id_tiers        TEXT,
            civilite        TEXT,
            nom             TEXT,
            prenom          TEXT,
            adresse1        TEXT,
            adresse2        TEXT,
            adresse3        TEXT,
            code_postal     TEXT,
            ville           TEXT,
            ordre           INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_titre_debiteurs ON titre_debiteurs(id_titre);

        CREATE TABLE titre_creances (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            id_titre      INTEGER NOT NULL,
            objet         TEXT,
            reference     TEXT,
            date_creance  TEXT,
            exercice      TEXT,
            compte        TEXT,
            montant       INTEGER
        );
        CREATE INDEX ix_titre_creances ON titre_creances(id_titre);

        CREATE TABLE titre_encaissements (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_titre        INTEGER NOT NULL,
            montant         INTEGER,
            moyen           TEXT,
            reference       TEXT,
            date_paiement   TEXT,
            saisi_par       TEXT,
            saisi_le        TEXT
        );
        CREATE INDEX ix_titre_encaissements ON titre_encaissements(id_titre);

        CREATE TABLE titre_archives (
            id_titre        INTEGER PRIMARY KEY,
            date_archivage  TEXT
        );

        CREATE TABLE rattachements (
            id_eleve        TEXT NOT NULL,
            id_responsable  TEXT NOT NULL,
            PRIMARY KEY (id_eleve, id_responsable)
        );

        """;

    /// <summary>
    /// Db.MigrerTe runs this inside a transaction when an existing Te file reports version 1.
    /// SQLite gives the new column NULL in every existing row, and Db.Str reads that NULL back as
    /// an empty string.
    /// </summary>
    public const string TeV2 = """

        ALTER TABLE titre_creances ADD COLUMN exercice TEXT;

        """;
}

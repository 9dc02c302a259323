/*
 * Import des fichiers Gestionet dans annuaire.db (BD unique, 4 tables).
 *   - YGTIA6.txt : tiers (Tiers, Nom complet, Prénom, adresse, téléphones, courriel)
 *   - YGTID2.txt : coordonnées bancaires (IBAN, banque)
 *   - YELRECB.txt : liens élève ↔ responsable, avec état
 *   - YGPIE1.txt : créances + échéances + montants dus (en cents)
 */

#nullable disable

using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Replaces the contents of the tiers, bancaire, liens and creances tables in annuaire.db with four
/// spreadsheet exports, each read by TableurReader with its first row as the header. ImporterTout
/// checks that all four files exist, then runs ImporterTable for each one inside a single
/// transaction. The tables are therefore replaced together, or, if any step throws, left as they
/// were. ImporterTable matches each target column to a header by name, empties the table and
/// inserts the data rows. ResultatImport holds the per-table counts and is also reused by
/// CompterAnnuaire for current row totals.
/// </summary>
internal sealed class ResultatImport
{
    public int Tiers { get; set; }
    public int Bancaire { get; set; }
    public int Liens { get; set; }
    public int Creances { get; set; }
}

internal static class ImportService
{
    /// <summary>Importe les 4 fichiers Gestionet. Index : 0=YGTIA6, 1=YGTID2, 2=YELRECB, 3=YGPIE1.</summary>
    public static ResultatImport ImporterTout(string ygtia6, string ygtid2, string yelrecb, string ygpie1)
    {
        // All paths are checked before the connection opens, so a blank or missing path throws
        // before anything is deleted.
        foreach (var (chemin, nom) in new[]
        {
            (ygtia6, "YGTIA6"), (ygtid2, "YGTID2"), (yelrecb, "YELRECB"), (ygpie1, "YGPIE1"),
        })
        {
            if (string.IsNullOrWhiteSpace(chemin) || !File.Exists(chemin))
                throw new FileNotFoundException("Fichier " + nom + " introuvable : " + chemin);
        }

        var res = new ResultatImport();

        using var cn = Db.OpenAnnuaire();
        using var tx = cn.BeginTransaction();

        // --- Tiers : clé unique sur id_tiers, on garde la première occurrence ---
        res.Tiers = ImporterTable(cn, tx, ygtia6, "YGTIA6", "tiers",
            new[] { "id_tiers", "nom", "prenom", "civilite", "adresse1", "adresse2", "adresse3",
                    "code_postal", "ville", "tel_fixe", "tel_travail", "tel_portable", "courriel" },
            new[] { "Tiers", "Nom complet", "Prénom", "Statut juridique", "Adresse 1", "Adresse 2",
                    "Adresse 3", "Code postal", "Ville", "Fixe", "Travail", "Portable", "Courriel" },
            cleObligatoire: "Tiers", colonnesMontant: null);

        // --- Coordonnées bancaires ---
        res.Bancaire = ImporterTable(cn, tx, ygtid2, "YGTID2", "bancaire",
            new[] { "id_tiers", "banque", "bic", "iban" },
            new[] { "Tiers", "Nom complet de la banque", "Code BIC", "Code IBAN" },
            cleObligatoire: "Tiers", colonnesMontant: null);

        // --- Liens élève ↔ responsable ---
        res.Liens = ImporterTable(cn, tx, yelrecb, "YELRECB", "liens",
            new[] { "id_eleve", "id_responsable", "numero_opale", "etat" },
            new[] { "Elève", "Responsable", "Etablissement", "Etat" },
            cleObligatoire: "Elève", colonnesMontant: null);

        // --- Créances + échéances (montants en cents) ---
        res.Creances = ImporterTable(cn, tx, ygpie1, "YGPIE1", "creances",
            new[] { "reference", "piece", "objet", "compte", "exercice", "id_eleve", "id_responsable",
                    "montant_du", "montant_initial", "echeance", "eleve_nom", "eleve_prenom", "numero_opale" },
            new[] { "Référence", "Pièce", "Objet", "Compte", "Exercice", "Tiers principal",
                    "Tiers associé", "Solde débit", "Montant débit", "Echéance",
                    "Nom/libellé tiers principal", "Prénom/libellé tiers principal", "Ets" },
            cleObligatoire: "Tiers principal",
            colonnesMontant: new[] { "montant_du", "montant_initial" },
            filtreSoldeDebitPositif: true);

        // Nothing becomes visible to other connections until this commit. An exception before it
        // disposes the transaction without committing, which rolls back every delete and insert.
        tx.Commit();
        return res;
    }

    public static void ViderImports()
    {
        using var cn = Db.OpenAnnuaire();
        using var tx = cn.BeginTransaction();
        // The four deletes share one transaction, so either every table is emptied or none is.
        foreach (var table in new[] { "creances", "liens", "bancaire", "tiers" })
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM " + table + ";";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Importe un fichier dans une table : efface puis recrée.</summary>
    private static int ImporterTable(SqliteConnection cn, SqliteTransaction tx, string chemin,
        string nomFichier, string table, string[] colonnes, string[] enTetes, string cleObligatoire,
        string[] colonnesMontant = null, bool filtreSoldeDebitPositif = false)
    {
        // Row 0 is the header and the later rows are data.
        var lignes = TableurReader.Lire(chemin);
        if (lignes.Count == 0)
            throw new InvalidDataException("Le fichier " + nomFichier + " est vide.");

        var entete = lignes[0];
        var indices = new int[enTetes.Length];
        // indices[k] is the header position that feeds colonnes[k], or -1 when an optional column
        // is absent from the file. A -1 column is inserted as an empty string.
        for (int k = 0; k < enTetes.Length; k++)
            indices[k] = TrouverColonneSouple(entete, enTetes[k], nomFichier, colonnes[k]);
        // The key column must exist even where the mapping treats it as optional. Rows whose key
        // cell is empty are skipped below.
        int iCle = TrouverColonne(entete, cleObligatoire, nomFichier);
        // La colonne "Solde débit" sert à ne garder que les créances restant dues.
        int iSoldeDebit = -1;
        if (filtreSoldeDebitPositif)
            iSoldeDebit = IndexEnTete(entete, "Solde débit");

        // Efface la table
        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM " + table + ";";
            del.ExecuteNonQuery();
        }

        using var insert = cn.CreateCommand();
        insert.Transaction = tx;
        string listeColonnes = string.Join(", ", colonnes);
        string listeParametres = string.Join(", ", Enumerable.Range(0, colonnes.Length).Select(k => "$p" + k));
        // With INSERT OR IGNORE, a row that breaks a table constraint is skipped instead of
        // aborting the import, and it adds 0 to the count below.
        insert.CommandText = $"INSERT OR IGNORE INTO {table} ({listeColonnes}) VALUES ({listeParametres});";
        // Creates one reusable parameter per column, named $p0, $p1 and so on to match the VALUES
        // list. Only their values change from row to row.
        for (int k = 0; k < colonnes.Length; k++)
            insert.Parameters.Add(insert.CreateParameter());
        for (int k = 0; k < colonnes.Length; k++)
            insert.Parameters[k].ParameterName = "$p" + k;

        int crees = 0;
        for (int i = 1; i < lignes.Count; i++)
        {
            var ligne = lignes[i];
            if (Cellule(ligne, iCle).Length == 0) continue;
            // Écarte les créances dont le solde débit est nul ou négatif.
            if (filtreSoldeDebitPositif && iSoldeDebit >= 0)
            {
                decimal soldeDebit = Montant.DepuisTexte(Cellule(ligne, iSoldeDebit));
                if (soldeDebit <= 0) continue;
            }
            for (int k = 0; k < colonnes.Length; k++)
            {
                // Amount columns go through Montant.DepuisTexte and then Montant.EnCentimes. Every
                // other column is stored as the trimmed cell text.
                string val = indices[k] >= 0 ? Cellule(ligne, indices[k]) : "";
                // Colonnes montant → centimes.
                insert.Parameters[k].Value =
                    colonnesMontant != null && colonnesMontant.Contains(colonnes[k])
                        ? Montant.EnCentimes(Montant.DepuisTexte(val))
                        : val;
            }
            // ExecuteNonQuery returns 1 for an inserted row and 0 for an ignored one, so crees
            // counts rows actually stored, not rows read.
            crees += insert.ExecuteNonQuery();
        }
        return crees;
    }

    private static int IndexEnTete(string[] entete, string nom)
    {
        // Header cells are trimmed and compared without regard to case. When a name repeats, the
        // first match wins.
        for (int k = 0; k < entete.Length; k++)
            if (string.Equals(entete[k].Trim(), nom, StringComparison.OrdinalIgnoreCase))
                return k;
        return -1;
    }

    private static int TrouverColonne(string[] entete, string nom, string nomFichier)
    {
        int idx = IndexEnTete(entete, nom);
        if (idx < 0)
            throw new InvalidDataException($"Colonne « {nom} » introuvable dans le fichier {nomFichier}.");
        return idx;
    }

    /// <summary>Colonne souple : optionnelle sauf pour les colonnes obligatoires de la table
    /// (id_tiers, id_eleve, id_responsable, reference, montant_du).</summary>
    private static int TrouverColonneSouple(string[] entete, string nom, string nomFichier,
        string colonneBase)
    {
        int idx = IndexEnTete(entete, nom);
        if (idx >= 0) return idx;

        // Only these five target columns are required, and any other missing header maps to -1.
        // For example, a YGTIA6 file with no "Travail" column stores tel_travail as empty.
        if (colonneBase == "id_tiers" || colonneBase == "id_eleve" ||
            colonneBase == "id_responsable" || colonneBase == "reference" ||
            colonneBase == "montant_du")
        {
            throw new InvalidDataException($"Colonne « {nom} » introuvable dans le fichier {nomFichier}.");
        }
        return -1;
    }

    private static string Cellule(string[] ligne, int index)
    {
        // Indices out of range, including -1 and positions past the end of a short row, read as an
        // empty string instead of throwing.
        if (index < 0 || index >= ligne.Length) return "";
        return ligne[index].Trim();
    }

    public static ResultatImport CompterAnnuaire()
    {
        using var cn = Db.OpenAnnuaire();
        // Every count uses the same open connection. Because ResultatImport is reused, its fields
        // here hold current row totals rather than import counts.
        return new ResultatImport
        {
            Tiers = Compter(cn, "tiers"),
            Bancaire = Compter(cn, "bancaire"),
            Liens = Compter(cn, "liens"),
            Creances = Compter(cn, "creances"),
        };
    }

    private static int Compter(SqliteConnection cn, string table)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + table + ";";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}

/*
 * Stores and reads titres à encaisser in the SQLite database opened by Db.OpenTe, together with
 * their debtors, original claims and recorded payments. Creer writes a titre and all its child
 * rows inside one transaction and numbers it per year through ProchaineReference. Charger rebuilds
 * the same object graph: it reads the titres row through LireTitre, then the three child tables on
 * the same connection. ListerLignes builds dashboard rows whose totals are summed in SQL rather
 * than loaded. RecalculerStatut reloads a titre through Charger, derives its status from its
 * amounts and writes it back with MettreAJourStatut.
 */
using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Titre à encaisser (poursuite d'un impayé). Création atomique avec son
/// débiteur et ses créances d'origine, puis consultation / archivage.
/// </summary>
internal sealed class TitreCreance
{
    /// <summary>
    /// IdTitre links the claim to its parent titre; Creer sets it from the new titre id before
    /// inserting, so any value set by the caller is overwritten.
    /// </summary>
    public long Id, IdTitre;
    public string Objet = "";       // Loyer, Demi-pension, …
    public string Reference = "";   // n° de facture
    public string DateCreance = ""; // yyyy-MM-dd
    public string Exercice = "";
    public string Compte = "";      // ex. 70612
    /// <summary>
    /// Written through Montant.EnCentimes and read back through Montant.Lire, so the stored column
    /// and this decimal are handled only through those two helpers.
    /// </summary>
    public decimal Montant;
}

/// <summary>
/// One payment recorded against a titre, loaded by ChargerEncaissements in payment-date order; the
/// dates are kept as strings, as read from the table.
/// </summary>
internal sealed class TitreEncaissement
{
    public long Id, IdTitre;
    public decimal Montant;
    public string Moyen = "";
    public string Reference = "";
    public string DatePaiement = "";
    public string SaisiPar = "";
    public string SaisiLe = "";
}

/// <summary>
/// Une ligne du tableau de bord : titre + totaux financiers + débiteurs.
/// </summary>
internal sealed class TitreLigne
{
    public long Id;
    public string Reference = "";
    public string DateCreation = "";       // yyyy-MM-dd
    public string EleveNom = "";
    public string ElevePrenom = "";
    public string Debiteurs = "";          // "NOM Prénom · NOM Prénom"
    public string Statut = "";
    public string EtabIntitule = "";
    public decimal Total;
    public decimal Encaisse;
    /// <summary>
    /// Computed on each read, so it follows any change to Total or Encaisse; with Total 120.00 and
    /// Encaisse 45.50 it gives 74.50, and it goes negative on overpayment.
    /// </summary>
    public decimal Reste => Total - Encaisse;
}

internal static class TitreService
{
    /// <summary>
    /// The column order here must match the ordinals LireTitre reads (id at 0 through eleve_prenom
    /// at 34); adding or moving a column means updating both.
    /// </summary>
    private const string TitreColonnes = @"
        id, reference, date_creation, statut, id_createur, exercice_origine, imputation,
        etab_id, etab_numero_opale, etab_intitule, etab_adresse, etab_code_postal, etab_commune,
        etab_telephone, etab_email, etab_ord_nom, etab_ord_fonction, etab_cp_nom, etab_cp_fonction,
        etab_lieu_signature, etab_rec_nom, etab_rec_service, etab_rec_adresse, etab_rec_code_postal,
        etab_rec_commune, etab_rec_telephone, etab_rec_email,
        etab_reg_ordre_cheque, etab_reg_intitule_compte, etab_reg_iban, etab_reg_bic, etab_reg_caisse,
        eleve_id_tiers, eleve_nom, eleve_prenom";

    /// <summary>
    /// Enregistre un titre avec son débiteur et ses créances d'origine, dans une
    /// seule transaction.
    /// </summary>
    public static (long id, string reference) Creer(Titre t)
    {
        // If any insert below throws, the using on tx disposes the uncommitted transaction and
        // Microsoft.Data.Sqlite rolls it back, so no partial titre remains.
        using var cn = Db.OpenTe();
        using var tx = cn.BeginTransaction();

        // The reference is computed inside the same transaction, so the search for the highest
        // existing number runs against the state this transaction sees.
        t.Reference = ProchaineReference(cn, tx);
        if (string.IsNullOrEmpty(t.DateCreation))
            t.DateCreation = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        if (string.IsNullOrEmpty(t.Statut)) t.Statut = Statut.Emis;

        using (var cmd = cn.CreateCommand())
        {
            // Null values become empty strings; DBNull.Value is not null, so passing it
            // explicitly, as for IdCreateur, is the only way to store SQL NULL here.
            void Bind(string n, object? v) => cmd.Parameters.AddWithValue("$" + n, v ?? "");

            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO titres (
  reference, date_creation, statut, id_createur, exercice_origine, imputation,
  etab_id, etab_numero_opale, etab_intitule, etab_adresse, etab_code_postal, etab_commune,
  etab_telephone, etab_email, etab_ord_nom, etab_ord_fonction, etab_cp_nom, etab_cp_fonction,
  etab_lieu_signature, etab_rec_nom, etab_rec_service, etab_rec_adresse, etab_rec_code_postal,
  etab_rec_commune, etab_rec_telephone, etab_rec_email,
  etab_reg_ordre_cheque, etab_reg_intitule_compte, etab_reg_iban, etab_reg_bic, etab_reg_caisse,
  eleve_id_tiers, eleve_nom, eleve_prenom
) VALUES (
  $ref, $date, $st, $cr, $ex, $imp,
  $eid, $eno, $eint, $eadr, $ecp, $eco, $etel, $eml,
  $on, $of, $cn, $cf, $ls,
  $rn, $rs, $ra, $rcp, $rco, $rt, $re,
  $roc, $ric, $rib, $rbic, $rca,
  $elid, $eln, $elp);";
            Bind("ref", t.Reference);
            Bind("date", t.DateCreation);
            Bind("st", t.Statut);
            Bind("cr", t.IdCreateur == null ? DBNull.Value : t.IdCreateur);
            Bind("ex", t.ExerciceOrigine);
            Bind("imp", t.Imputation);
            Bind("eid", t.EtabId);
            Bind("eno", t.EtabNumeroOpale);
            Bind("eint", t.EtabIntitule);
            Bind("eadr", t.EtabAdresse);
            Bind("ecp", t.EtabCodePostal);
            Bind("eco", t.EtabCommune);
            Bind("etel", t.EtabTelephone);
            Bind("eml", t.EtabEmail);
            Bind("on", t.EtabOrdNom);
            Bind("of", t.EtabOrdFonction);
            Bind("cn", t.EtabCpNom);
            Bind("cf", t.EtabCpFonction);
            Bind("ls", t.EtabLieuSignature);
            Bind("rn", t.EtabRecNom);
            Bind("rs", t.EtabRecService);
            Bind("ra", t.EtabRecAdresse);
            Bind("rcp", t.EtabRecCodePostal);
            Bind("rco", t.EtabRecCommune);
            Bind("rt", t.EtabRecTelephone);
            Bind("re", t.EtabRecEmail);
            Bind("roc", t.EtabRegOrdreCheque);
            Bind("ric", t.EtabRegIntituleCompte);
            Bind("rib", t.EtabRegIban);
            Bind("rbic", t.EtabRegBic);
            Bind("rca", t.EtabRegCaisse);
            Bind("elid", t.EleveIdTiers);
            Bind("eln", t.EleveNom);
            Bind("elp", t.ElevePrenom);
            cmd.ExecuteNonQuery();
        }
        // last_insert_rowid is per connection, so reading it on cn right after the insert yields
        // the new titre id, which every child row below needs.
        using (var q = cn.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT last_insert_rowid();";
            t.Id = Convert.ToInt64(q.ExecuteScalar());
        }

        int ord = 0;
        foreach (var d in t.Debiteurs)
        {
            // Ordre is assigned from list position starting at 0, so ChargerDebiteurs, which sorts
            // by ordre, returns debtors in the order they were supplied.
            d.IdTitre = t.Id; d.Ordre = ord++;
            using var c = cn.CreateCommand(); c.Transaction = tx;
            c.CommandText = @"INSERT INTO titre_debiteurs
                (id_titre, id_tiers, civilite, nom, prenom, adresse1, adresse2, adresse3, code_postal, ville, ordre)
                VALUES ($t, $id, $civ, $n, $p, $a1, $a2, $a3, $cp, $v, $o);";
            c.Parameters.AddWithValue("$t", d.IdTitre);
            c.Parameters.AddWithValue("$id", d.IdTiers);
            c.Parameters.AddWithValue("$civ", d.Civilite);
            c.Parameters.AddWithValue("$n", d.Nom);
            c.Parameters.AddWithValue("$p", d.Prenom);
            c.Parameters.AddWithValue("$a1", d.Adresse1);
            c.Parameters.AddWithValue("$a2", d.Adresse2);
            c.Parameters.AddWithValue("$a3", d.Adresse3);
            c.Parameters.AddWithValue("$cp", d.CodePostal);
            c.Parameters.AddWithValue("$v", d.Ville);
            c.Parameters.AddWithValue("$o", d.Ordre);
            c.ExecuteNonQuery();
        }

        foreach (var cr in t.Creances)
        {
            cr.IdTitre = t.Id;
            using var c = cn.CreateCommand(); c.Transaction = tx;
            c.CommandText = @"INSERT INTO titre_creances
                (id_titre, objet, reference, date_creance, exercice, compte, montant)
                VALUES ($t, $o, $r, $d, $ex, $cp, $m);";
            c.Parameters.AddWithValue("$t", cr.IdTitre);
            c.Parameters.AddWithValue("$o", cr.Objet);
            c.Parameters.AddWithValue("$r", cr.Reference);
            c.Parameters.AddWithValue("$d", cr.DateCreance);
            c.Parameters.AddWithValue("$ex", cr.Exercice);
            c.Parameters.AddWithValue("$cp", cr.Compte);
            c.Parameters.AddWithValue("$m", Montant.EnCentimes(cr.Montant));
            c.ExecuteNonQuery();
        }

        // Commit comes only after the titre, every debtor and every claim are inserted; returning
        // earlier would discard them all.
        tx.Commit();
        return (t.Id, t.Reference);
    }

    /// <summary>Prochain identifiant libre pour l'année en cours (TE-2026-001…).</summary>
    private static string ProchaineReference(SqliteConnection cn, SqliteTransaction tx)
    {
        // The year comes from the local clock at creation time, so numbering restarts at 001 for
        // each new year's prefix.
        int annee = DateTime.Now.Year;
        string prefixe = $"TE-{annee}-";
        int max = 0;
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT reference FROM titres WHERE reference LIKE $p;";
            cmd.Parameters.AddWithValue("$p", prefixe + "%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var reference = r.GetString(0);
                var suffixe = reference.Substring(prefixe.Length);
                // Suffixes that do not parse as integers are ignored. For example, suffixes 001,
                // 007 and abc give max 7 and a result ending in 008; with no match, max stays 0
                // and the result ends in 001.
                if (int.TryParse(suffixe, out int n) && n > max) max = n;
            }
        }
        // D3 pads to at least three digits, so 8 becomes 008 while 1000 stays 1000.
        return prefixe + (max + 1).ToString("D3");
    }

    public static Titre? Charger(long id)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT " + TitreColonnes + " FROM titres WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        Titre? t = null;
        // Returns null when no row has this id, before any child table is queried.
        using (var r = cmd.ExecuteReader()) if (r.Read()) t = LireTitre(r);
        if (t == null) return null;
        // The child loaders append to the Titre's lists and reuse the open connection, so each
        // call yields a fresh, complete graph.
        ChargerDebiteurs(cn, t);
        ChargerCreances(cn, t);
        ChargerEncaissements(cn, t);
        return t;
    }

    private static void ChargerDebiteurs(SqliteConnection cn, Titre t)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT id, id_tiers, civilite, nom, prenom,
            adresse1, adresse2, adresse3, code_postal, ville, ordre
            FROM titre_debiteurs WHERE id_titre = $t ORDER BY ordre;";
        cmd.Parameters.AddWithValue("$t", t.Id);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            t.Debiteurs.Add(new TitreDebiteur {
                Id = r.GetInt64(0), IdTitre = t.Id,
                IdTiers = Db.Str(r, 1), Civilite = Db.Str(r, 2),
                Nom = Db.Str(r, 3), Prenom = Db.Str(r, 4),
                Adresse1 = Db.Str(r, 5), Adresse2 = Db.Str(r, 6), Adresse3 = Db.Str(r, 7),
                CodePostal = Db.Str(r, 8), Ville = Db.Str(r, 9),
                Ordre = r.IsDBNull(10) ? 0 : r.GetInt32(10) });
    }
    private static void ChargerCreances(SqliteConnection cn, Titre t)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT id, objet, reference, date_creance, exercice, compte, montant
            FROM titre_creances WHERE id_titre = $t ORDER BY date_creance, id;";
        cmd.Parameters.AddWithValue("$t", t.Id);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            t.Creances.Add(new TitreCreance {
                Id = r.GetInt64(0), IdTitre = t.Id,
                Objet = Db.Str(r, 1), Reference = Db.Str(r, 2), DateCreance = Db.Str(r, 3),
                Exercice = Db.Str(r, 4), Compte = Db.Str(r, 5), Montant = Montant.Lire(r, 6) });
    }
    private static void ChargerEncaissements(SqliteConnection cn, Titre t)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT id, montant, moyen, reference, date_paiement, saisi_par, saisi_le
            FROM titre_encaissements WHERE id_titre = $t ORDER BY date_paiement, id;";
        cmd.Parameters.AddWithValue("$t", t.Id);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            t.Encaissements.Add(new TitreEncaissement {
                Id = r.GetInt64(0), IdTitre = t.Id, Montant = Montant.Lire(r, 1),
                Moyen = Db.Str(r, 2), Reference = Db.Str(r, 3), DatePaiement = Db.Str(r, 4),
                SaisiPar = Db.Str(r, 5), SaisiLe = Db.Str(r, 6) });
    }
    /// <summary>Une ligne du tableau de bord, triée de la plus récente à la plus ancienne.</summary>
    public static List<TitreLigne> ListerLignes(long? etabId = null, string? statutFiltre = null)
    {
        var res = new List<TitreLigne>();
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // The always-true condition lets each optional filter be appended with AND; only fixed SQL
        // text is concatenated, while the filter values are bound as parameters below.
        var w = " WHERE 1 = 1";
        if (etabId != null) w += " AND t.etab_id = $eid";
        if (!string.IsNullOrEmpty(statutFiltre)) w += " AND t.statut = $st";
        cmd.CommandText = $@"SELECT t.id, t.reference, t.date_creation, t.eleve_nom, t.eleve_prenom,
                t.statut, t.etab_intitule,
                (SELECT IFNULL(SUM(montant), 0) FROM titre_creances WHERE id_titre = t.id),
                (SELECT IFNULL(SUM(montant), 0) FROM titre_encaissements WHERE id_titre = t.id),
                (SELECT GROUP_CONCAT(nom || ' ' || prenom, ' · ') FROM titre_debiteurs WHERE id_titre = t.id)
            FROM titres t{w} ORDER BY t.date_creation DESC, t.id DESC;";
        // Parameters are added under the same conditions that appended their placeholders, so the
        // SQL and its bindings always match.
        if (etabId != null) cmd.Parameters.AddWithValue("$eid", etabId);
        if (!string.IsNullOrEmpty(statutFiltre)) cmd.Parameters.AddWithValue("$st", statutFiltre);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            res.Add(new TitreLigne {
                Id = r.GetInt64(0), Reference = Db.Str(r, 1), DateCreation = Db.Str(r, 2),
                EleveNom = Db.Str(r, 3), ElevePrenom = Db.Str(r, 4),
                Statut = Db.Str(r, 5), EtabIntitule = Db.Str(r, 6),
                Total = Montant.Lire(r, 7), Encaisse = Montant.Lire(r, 8),
                Debiteurs = Db.Str(r, 9) });
        return res;
    }

    public static void MettreAJourStatut(long idTitre, string statut)
    {
        using var cn = Db.OpenTe(); using var cmd = cn.CreateCommand();
        // The status string is written as given; an id with no row changes nothing and raises no
        // error.
        cmd.CommandText = "UPDATE titres SET statut = $s WHERE id = $id;";
        cmd.Parameters.AddWithValue("$s", statut); cmd.Parameters.AddWithValue("$id", idTitre);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Recalcule le statut d'un titre d'après ses encaissements, sauf s'il est
    /// archivé.
    /// </summary>
    public static void RecalculerStatut(long idTitre)
    {
        // Charger opens its own connection and MettreAJourStatut another, so the read and the
        // write are not in one transaction.
        var t = Charger(idTitre); if (t == null) return;
        if (t.Statut == Statut.Archive) return;
        // Nothing collected gives Emis; otherwise a remainder of zero or less gives Solde, and
        // anything else gives Partiel. For example, total 100 with 30 collected gives Partiel, 100
        // collected gives Solde, and 0 collected gives Emis even when the total is also 0.
        string s = t.Encaisse <= 0 ? Statut.Emis : t.Reste <= 0 ? Statut.Solde : Statut.Partiel;
        // The row is written only when the derived status differs from the stored one.
        if (s != t.Statut) MettreAJourStatut(idTitre, s);
    }

    private static Titre LireTitre(SqliteDataReader r)
    {
        var t = new Titre
        {
            Id = r.GetInt64(0),
            Reference = Db.Str(r, 1),
            DateCreation = Db.Str(r, 2),
            Statut = Db.Str(r, 3),
        };
        // A NULL creator maps to null, matching how Creer stores a null IdCreateur as DBNull.
        t.IdCreateur = r.IsDBNull(4) ? null : r.GetInt64(4);
        t.ExerciceOrigine = Db.Str(r, 5);
        t.Imputation = Db.Str(r, 6);
        // A NULL etab_id reads as 0 rather than null, since EtabId is set to a plain long.
        t.EtabId = r.IsDBNull(7) ? 0L : r.GetInt64(7);
        t.EtabNumeroOpale = Db.Str(r, 8);
        t.EtabIntitule = Db.Str(r, 9);
        t.EtabAdresse = Db.Str(r, 10);
        t.EtabCodePostal = Db.Str(r, 11);
        t.EtabCommune = Db.Str(r, 12);
        t.EtabTelephone = Db.Str(r, 13);
        t.EtabEmail = Db.Str(r, 14);
        t.EtabOrdNom = Db.Str(r, 15);
        t.EtabOrdFonction = Db.Str(r, 16);
        t.EtabCpNom = Db.Str(r, 17);
        t.EtabCpFonction = Db.Str(r, 18);
        t.EtabLieuSignature = Db.Str(r, 19);
        t.EtabRecNom = Db.Str(r, 20);
        t.EtabRecService = Db.Str(r, 21);
        t.EtabRecAdresse = Db.Str(r, 22);
        t.EtabRecCodePostal = Db.Str(r, 23);
        t.EtabRecCommune = Db.Str(r, 24);
        t.EtabRecTelephone = Db.Str(r, 25);
        t.EtabRecEmail = Db.Str(r, 26);
        t.EtabRegOrdreCheque = Db.Str(r, 27);
        t.EtabRegIntituleCompte = Db.Str(r, 28);
        t.EtabRegIban = Db.Str(r, 29);
        t.EtabRegBic = Db.Str(r, 30);
        t.EtabRegCaisse = Db.Str(r, 31);
        t.EleveIdTiers = Db.Str(r, 32);
        t.EleveNom = Db.Str(r, 33);
        t.ElevePrenom = Db.Str(r, 34);
        return t;
    }
}

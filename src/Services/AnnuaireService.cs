/*
 * Recherche élèves / responsables (annuaire.db).
 */

#nullable disable

using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Read-only lookups on annuaire.db for the search screen. Students are found through the creances
/// table, grouped by id_eleve, and each one then gets a count of linked guardians from liens. A
/// student's guardians come from liens joined to tiers, and their open debts from creances rows
/// whose montant_du is positive. Eleve, Responsable and CreanceImpayee are plain field holders
/// filled by position from each query, so the reader indexes must follow the SELECT order. Each
/// public method opens its own connection and closes it on return.
/// </summary>
internal sealed class Eleve
{
    public string IdTiers = "";
    public string Nom = "";
    public string Prenom = "";
    public int NbResponsables;
    public decimal TotalImpaye;
    public string NomComplet => (Nom + " " + Prenom).Trim();
}

internal sealed class Responsable
{
    public string IdTiers = "";
    public string Civilite = "";
    public string Nom = "";
    public string Prenom = "";
    public string Adresse1 = "";
    public string Adresse2 = "";
    public string Adresse3 = "";
    public string CodePostal = "";
    public string Ville = "";
    public string TelFixe = "";
    public string TelPortable = "";
    public string Courriel = "";
    public string NomComplet => (Nom + " " + Prenom).Trim();
}

internal sealed class CreanceImpayee
{
    public long Id;
    public string Reference = "";
    public string Piece = "";
    public string Objet = "";
    public string Compte = "";
    public string Exercice = "";
    public string Echeance = "";
    public decimal MontantDu;
}

internal static class AnnuaireService
{
    /// <summary>Recherche les élèves dont le nom ou le prénom commence par le motif.</summary>
    public static List<Eleve> RechercherEleves(string motif, int maxResultats = 50)
    {
        // A null motif becomes empty, so the pattern is just "%" and every student with a
        // non-empty id matches, up to maxResultats. Trimming turns " dup " into "dup%", which
        // SQLite's LIKE matches without regard to ASCII case, for example against DUPONT.
        motif = (motif ?? "").Trim();
        var liste = new List<Eleve>();

        using var cn = Db.OpenAnnuaire();
        using (var cmd = cn.CreateCommand())
        {
            // Only students with at least one creance row can be found, because the list is built
            // from creances. MAX picks one name per id when rows disagree, and SUM with IFNULL
            // gives the total still owed, counting missing amounts as zero.
            cmd.CommandText = @"
            SELECT id_eleve,
                   COALESCE(MAX(eleve_nom), ''),
                   COALESCE(MAX(eleve_prenom), ''),
                   SUM(IFNULL(montant_du, 0))
              FROM creances
             WHERE id_eleve IS NOT NULL AND id_eleve <> ''
               AND (eleve_nom LIKE $m OR eleve_prenom LIKE $m OR id_eleve LIKE $m)
          GROUP BY id_eleve
          ORDER BY MAX(eleve_nom), MAX(eleve_prenom)
             LIMIT $lim;";
            cmd.Parameters.AddWithValue("$m", motif + "%");
            cmd.Parameters.AddWithValue("$lim", maxResultats);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                liste.Add(new Eleve
                {
                    IdTiers = Db.Str(r, 0),
                    Nom = Db.Str(r, 1),
                    Prenom = Db.Str(r, 2),
                    TotalImpaye = Montant.Lire(r, 3),
                });
            }
        }

        // The counts run after the first command and its reader are disposed. They reuse the same
        // open connection, with one extra query per returned student.
        foreach (var e in liste)
            e.NbResponsables = CompterResponsables(cn, e.IdTiers);

        return liste;
    }

    private static int CompterResponsables(SqliteConnection cn, string idEleve)
    {
        using var cmd = cn.CreateCommand();
        // DISTINCT counts a guardian once even when the same link appears several times.
        // ExecuteScalar returns a 64-bit count, which Convert.ToInt32 narrows.
        cmd.CommandText = "SELECT COUNT(DISTINCT id_responsable) FROM liens WHERE id_eleve = $e;";
        cmd.Parameters.AddWithValue("$e", idEleve);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static List<Responsable> ResponsablesDeLEleve(string idEleve)
    {
        var liste = new List<Responsable>();
        using var cn = Db.OpenAnnuaire();

        using var cmd = cn.CreateCommand();
        // DISTINCT removes repeated links. The inner join drops links whose responsable has no
        // tiers row, so this list can be shorter than NbResponsables, which counts liens alone.
        cmd.CommandText = @"
            SELECT DISTINCT t.id_tiers, t.civilite, t.nom, t.prenom,
                   t.adresse1, t.adresse2, t.adresse3, t.code_postal, t.ville,
                   t.tel_fixe, t.tel_portable, t.courriel
              FROM liens l
              JOIN tiers t ON t.id_tiers = l.id_responsable
             WHERE l.id_eleve = $e
             ORDER BY t.nom, t.prenom;";
        cmd.Parameters.AddWithValue("$e", idEleve);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            liste.Add(new Responsable
            {
                IdTiers = Db.Str(r, 0),
                Civilite = Db.Str(r, 1),
                Nom = Db.Str(r, 2),
                Prenom = Db.Str(r, 3),
                Adresse1 = Db.Str(r, 4),
                Adresse2 = Db.Str(r, 5),
                Adresse3 = Db.Str(r, 6),
                CodePostal = Db.Str(r, 7),
                Ville = Db.Str(r, 8),
                TelFixe = Db.Str(r, 9),
                TelPortable = Db.Str(r, 10),
                Courriel = Db.Str(r, 11),
            });
        }
        return liste;
    }

    public static List<CreanceImpayee> CreancesImpayeesDeLEleve(string idEleve)
    {
        var liste = new List<CreanceImpayee>();
        using var cn = Db.OpenAnnuaire();

        using var cmd = cn.CreateCommand();
        // Rows with a null, zero or negative montant_du are left out. The order follows the stored
        // echeance value, so its text format decides the sequence.
        cmd.CommandText = @"
            SELECT id, reference, piece, objet, compte, exercice, echeance, montant_du
              FROM creances
             WHERE id_eleve = $e AND IFNULL(montant_du, 0) > 0
             ORDER BY echeance;";
        cmd.Parameters.AddWithValue("$e", idEleve);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            liste.Add(new CreanceImpayee
            {
                Id = r.GetInt64(0),
                Reference = Db.Str(r, 1),
                Piece = Db.Str(r, 2),
                Objet = Db.Str(r, 3),
                Compte = Db.Str(r, 4),
                Exercice = Db.Str(r, 5),
                Echeance = Db.Str(r, 6),
                MontantDu = Montant.Lire(r, 7),
            });
        }
        return liste;
    }
}

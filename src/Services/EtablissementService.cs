/*
 * Gestion des établissements (te.db).
 */

#nullable disable

using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Stores establishments in the etablissements table of te.db: their identity, the signatories, the
/// collection office and the payment details. EtablissementService builds its SQL once from the
/// Champs list, so the column list, the insert parameters and the update assignments all share one
/// order. Lire reads rows by position and Lier binds values by name, and both must match that list.
/// Enregistrer inserts when Id is 0 and updates otherwise, and returns the id in both cases.
/// </summary>
internal sealed class Etablissement
{
    public long Id;
    public string NumeroOpale = "";
    public string Intitule = "";
    public string Adresse = "";
    public string CodePostal = "";
    public string Commune = "";
    public string Telephone = "";
    public string Email = "";
    public bool Actif = true;

    public string OrdNom = "";
    public string OrdFonction = "";
    public string CpNom = "";
    public string CpFonction = "";
    public string LieuSignature = "";

    public string RecNom = "";
    public string RecService = "";
    public string RecAdresse = "";
    public string RecCodePostal = "";
    public string RecCommune = "";
    public string RecTelephone = "";
    public string RecEmail = "";

    public string RegOrdreCheque = "";
    public string RegIntituleCompte = "";
    public string RegIban = "";
    public string RegBic = "";
    public string RegCaisse = "";
}

internal static class EtablissementService
{
    /// <summary>
    /// Order matters here. Colonnes puts id first, so Champs[k] is read at reader index k+1 in
    /// Lire; actif, which is Champs[7], is read at index 8. A new column must be added here, at the
    /// matching position in Lire and under the same $ name in Lier.
    /// </summary>
    private static readonly string[] Champs =
    {
        "numero_opale", "intitule", "adresse", "code_postal", "commune", "telephone", "email", "actif",
        "ord_nom", "ord_fonction", "cp_nom", "cp_fonction", "lieu_signature",
        "rec_nom", "rec_service", "rec_adresse", "rec_code_postal", "rec_commune", "rec_telephone", "rec_email",
        "reg_ordre_cheque", "reg_intitule_compte", "reg_iban", "reg_bic", "reg_caisse",
    };
    private static readonly string Colonnes = "id, " + string.Join(", ", Champs);
    private static readonly string ChampsInsert = string.Join(", ", Champs);
    /// <summary>
    /// Produces "$numero_opale, $intitule, ...", and Affectations produces "numero_opale =
    /// $numero_opale, ...". These are the names that Lier binds.
    /// </summary>
    private static readonly string Parametres = string.Join(", ", Champs.Select(c => "$" + c));
    private static readonly string Affectations = string.Join(", ", Champs.Select(c => c + " = $" + c));

    public static List<Etablissement> Lister(bool actifsSeulement = false)
    {
        var liste = new List<Etablissement>();
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // With actifsSeulement only rows with actif = 1 are kept. Results are sorted by intitule
        // either way.
        cmd.CommandText = "SELECT " + Colonnes + " FROM etablissements" +
                          (actifsSeulement ? " WHERE actif = 1" : "") + " ORDER BY intitule;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            liste.Add(Lire(r));
        return liste;
    }

    public static Etablissement Charger(long id)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT " + Colonnes + " FROM etablissements WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return r.Read() ? Lire(r) : null;
    }

    /// <summary>Crée ou met à jour l'établissement. Retourne son id.</summary>
    public static long Enregistrer(Etablissement e)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();

        // Id 0 marks an establishment that has not been stored yet.
        if (e.Id == 0)
        {
            // Every Champs value is bound, including actif, and SQLite assigns the id.
            cmd.CommandText = "INSERT INTO etablissements (" + ChampsInsert + ") VALUES (" + Parametres + ");";
            Lier(cmd, e);
            cmd.ExecuteNonQuery();
            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // right after the insert. The parameters are cleared because this query takes none.
            cmd.CommandText = "SELECT last_insert_rowid();";
            cmd.Parameters.Clear();
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        // An id with no matching row updates nothing and raises no error, and e.Id is still
        // returned.
        cmd.CommandText = "UPDATE etablissements SET " + Affectations + " WHERE id = $id;";
        Lier(cmd, e);
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.ExecuteNonQuery();
        return e.Id;
    }

    public static void Supprimer(long id)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM etablissements WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        // Deleting an unknown id affects no row and raises no error.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Index 0 is id and indices 1 to 25 follow Champs. A NULL actif reads as false, and any
    /// non-zero value reads as true.
    /// </summary>
    private static Etablissement Lire(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        NumeroOpale = Db.Str(r, 1),
        Intitule = Db.Str(r, 2),
        Adresse = Db.Str(r, 3),
        CodePostal = Db.Str(r, 4),
        Commune = Db.Str(r, 5),
        Telephone = Db.Str(r, 6),
        Email = Db.Str(r, 7),
        Actif = !r.IsDBNull(8) && r.GetInt64(8) != 0,
        OrdNom = Db.Str(r, 9),
        OrdFonction = Db.Str(r, 10),
        CpNom = Db.Str(r, 11),
        CpFonction = Db.Str(r, 12),
        LieuSignature = Db.Str(r, 13),
        RecNom = Db.Str(r, 14),
        RecService = Db.Str(r, 15),
        RecAdresse = Db.Str(r, 16),
        RecCodePostal = Db.Str(r, 17),
        RecCommune = Db.Str(r, 18),
        RecTelephone = Db.Str(r, 19),
        RecEmail = Db.Str(r, 20),
        RegOrdreCheque = Db.Str(r, 21),
        RegIntituleCompte = Db.Str(r, 22),
        RegIban = Db.Str(r, 23),
        RegBic = Db.Str(r, 24),
        RegCaisse = Db.Str(r, 25),
    };

    private static void Lier(SqliteCommand cmd, Etablissement e)
    {
        cmd.Parameters.AddWithValue("$numero_opale", e.NumeroOpale);
        cmd.Parameters.AddWithValue("$intitule", e.Intitule);
        cmd.Parameters.AddWithValue("$adresse", e.Adresse);
        cmd.Parameters.AddWithValue("$code_postal", e.CodePostal);
        cmd.Parameters.AddWithValue("$commune", e.Commune);
        cmd.Parameters.AddWithValue("$telephone", e.Telephone);
        cmd.Parameters.AddWithValue("$email", e.Email);
        // actif is stored as 1 or 0, the form that the Lister filter and Lire expect.
        cmd.Parameters.AddWithValue("$actif", e.Actif ? 1 : 0);
        cmd.Parameters.AddWithValue("$ord_nom", e.OrdNom);
        cmd.Parameters.AddWithValue("$ord_fonction", e.OrdFonction);
        cmd.Parameters.AddWithValue("$cp_nom", e.CpNom);
        cmd.Parameters.AddWithValue("$cp_fonction", e.CpFonction);
        cmd.Parameters.AddWithValue("$lieu_signature", e.LieuSignature);
        cmd.Parameters.AddWithValue("$rec_nom", e.RecNom);
        cmd.Parameters.AddWithValue("$rec_service", e.RecService);
        cmd.Parameters.AddWithValue("$rec_adresse", e.RecAdresse);
        cmd.Parameters.AddWithValue("$rec_code_postal", e.RecCodePostal);
        cmd.Parameters.AddWithValue("$rec_commune", e.RecCommune);
        cmd.Parameters.AddWithValue("$rec_telephone", e.RecTelephone);
        cmd.Parameters.AddWithValue("$rec_email", e.RecEmail);
        cmd.Parameters.AddWithValue("$reg_ordre_cheque", e.RegOrdreCheque);
        cmd.Parameters.AddWithValue("$reg_intitule_compte", e.RegIntituleCompte);
        cmd.Parameters.AddWithValue("$reg_iban", e.RegIban);
        cmd.Parameters.AddWithValue("$reg_bic", e.RegBic);
        cmd.Parameters.AddWithValue("$reg_caisse", e.RegCaisse);
    }
}

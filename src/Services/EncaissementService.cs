/*
 * Encaissements d'un titre (te.db).
 */

#nullable disable

using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Adds or deletes a payment row in titre_encaissements in te.db, then passes the title id to
/// TitreService.RecalculerStatut so the title's status is recomputed. Each write runs on its own
/// connection, which is closed before the recalculation starts.
/// </summary>
internal static class EncaissementService
{
    /// <summary>Règle le titre : encaisse un versement puis recalcule le statut.</summary>
    public static void Ajouter(long idTitre, decimal montant, string moyen, string reference,
        string datePaiement, string saisiPar)
    {
        using (var cn = Db.OpenTe())
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO titre_encaissements
                (id_titre, montant, moyen, reference, date_paiement, saisi_par, saisi_le)
                VALUES ($t, $m, $mo, $r, $d, $sp, $sl);";
            cmd.Parameters.AddWithValue("$t", idTitre);
            // The decimal amount is stored as cents through Montant.EnCentimes, and saisi_le
            // records the local entry time as yyyy-MM-dd HH:mm.
            cmd.Parameters.AddWithValue("$m", Montant.EnCentimes(montant));
            cmd.Parameters.AddWithValue("$mo", moyen);
            cmd.Parameters.AddWithValue("$r", reference ?? "");
            cmd.Parameters.AddWithValue("$d", datePaiement);
            cmd.Parameters.AddWithValue("$sp", saisiPar);
            cmd.Parameters.AddWithValue("$sl", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            cmd.ExecuteNonQuery();
        }

        TitreService.RecalculerStatut(idTitre);
    }

    public static void Supprimer(long idEncaissement, long idTitre)
    {
        using (var cn = Db.OpenTe())
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM titre_encaissements WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", idEncaissement);
            cmd.ExecuteNonQuery();
        }

        // The caller must pass idTitre, because once the row is deleted it can no longer say which
        // title to recalculate.
        TitreService.RecalculerStatut(idTitre);
    }
}

using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ScolarTE.Services;

/// <summary>
/// Montants en euros. Les bases les stockent en CENTIMES (colonnes INTEGER),
/// les écrans et les PDF les affichent à la française : « 1 234,50 € ».
/// </summary>
internal static class Montant
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Euros → centimes, arrondis au centime le plus proche (0,005 € monte à 0,01 €).
    /// </summary>
    public static long EnCentimes(decimal montant)
        => (long)Math.Round(montant * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Centimes stockés → euros ; NULL vaut 0.</summary>
    public static decimal Lire(SqliteDataReader r, int index)
        => r.IsDBNull(index) ? 0m : r.GetInt64(index) / 100m;

    /// <summary>
    /// Lit un montant saisi ou importé : « 1 234,50 », « 12,50 € », « -12,50 », ou la
    /// notation invariante « 12.5 » que TableurReader rend pour une cellule numérique.
    /// Un texte vide ou illisible vaut 0.
    /// </summary>
    public static decimal DepuisTexte(string? texte)
    {
        // Espaces (y compris insécables) et symbole euro retirés ; la virgule décimale
        // française devient un point, lu en culture invariante.
        var brut = new string((texte ?? "").Where(c => !char.IsWhiteSpace(c) && c != '€').ToArray())
            .Replace(',', '.');
        return decimal.TryParse(brut, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 0m;
    }

    /// <summary>« 1 234,50 € » : séparateur de milliers et virgule à la française.</summary>
    public static string Formater(decimal montant) => montant.ToString("N2", Fr) + " €";
}

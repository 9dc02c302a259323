namespace ScolarTE.Services;

/// <summary>
/// Libellés de statut d'un titre. Ces libellés sont stockés en base et affichés
/// d'une machine à l'autre : ils doivent donc rester strictement identiques.
/// </summary>
internal static class Statut
{
    /// <summary>
    /// Stored in titres.statut. Renaming one stops it from matching existing rows.
    /// </summary>
    public const string Emis = "Émis";
    public const string Partiel = "Partiel";
    public const string Solde = "Soldé";
    public const string Archive = "Archivé";
}

namespace ScolarTE.Services;

/// <summary>
/// SAUVEGARDE QUOTIDIENNE AUTOMATIQUE.
///
/// Un poste hors service, un disque défectueux ou une maladresse de
/// manipulation, et des mois de saisies deviennent irrécupérables. La
/// sauvegarde automatique réduit fortement ce risque, sans que l'équipe ait à
/// y penser.
///
/// Le mécanisme, volontairement très simple :
///   - à l'appel, le fichier de données est recopié vers un dossier
///     « Sauvegardes »
///   - au plus UNE copie par jour (te-AAAA-MM-JJ.db) ; si l'appel a lieu
///     plusieurs fois dans la journée, la première copie est conservée
///   - on ne garde que les 30 dernières copies
/// </summary>
internal static class SauvegardeService
{
    /// <summary>
    /// Copies beyond this count, taken from the newest name downwards, are deleted by Purger.
    /// </summary>
    private const int MaxCopies = 30;

    /// <summary>
    /// Does nothing when the data file does not exist yet. A second call on the same day leaves the
    /// existing copy unchanged and only runs the purge again.
    /// </summary>
    public static void SauvegardeQuotidienne()
    {
        var source = AppSession.TeDbPath;
        if (!File.Exists(source)) return;

        var dossier = Path.Combine(AppSession.AppFolder, "Sauvegardes");
        Directory.CreateDirectory(dossier);

        // The local date gives the file name, so the number of copies per day depends on the
        // workstation clock.
        var aujourdHui = DateTime.Now.ToString("yyyy-MM-dd");
        var cible = Path.Combine(dossier, $"te-{aujourdHui}.db");

        // une seule copie par jour : ne pas écraser la première
        if (!File.Exists(cible))
            File.Copy(source, cible, overwrite: false);

        // The purge runs after the copy, so today's copy counts among the 30 kept.
        Purger(dossier);
    }

    private static void Purger(string dossier)
    {
        // les noms sont au format aaaa-mm-jj : le tri alphabétique = chronologique
        var copies = new DirectoryInfo(dossier).GetFiles("te-*.db")
                                               .OrderByDescending(f => f.Name)
                                               .ToList();

        // Sorted newest first, indices 0 to 29 are kept and index 30 onward is deleted. With 32
        // copies, the two oldest go.
        for (var i = MaxCopies; i < copies.Count; i++)
        {
            // A failed delete is ignored, so the folder may briefly hold more than 30 copies.
            try { copies[i].Delete(); }
            catch { /* une copie en cours d'usage se purgera au prochain passage */ }
        }
    }
}

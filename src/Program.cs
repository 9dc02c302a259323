/*
 * Point d'entrée.
 */

#nullable disable

using ScolarTE.Data;
using ScolarTE.Forms;
using ScolarTE.Services;

namespace ScolarTE;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        // 1) Bases de données
        try
        {
            AppSession.Initialize();
            // Session paths must be set before the databases are created, since EnsureDatabases
            // reads them.
            Db.EnsureDatabases();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible d'initialiser les bases de données :\n\n" + ex.Message,
                "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // 2) Sauvegarde quotidienne silencieuse (backup automatique une fois par jour)
        try { SauvegardeService.SauvegardeQuotidienne(); } catch { }

        // 3) Premier démarrage : aucun utilisateur → création de l'administrateur
        if (!UserService.HasAnyUser())
        {
            using var setup = new SetupForm();
            if (setup.ShowDialog() != DialogResult.OK) return;
        }

        // 4) Connexion obligatoire
        using (var loginForm = new LoginForm())
        {
            if (loginForm.ShowDialog() != DialogResult.OK) return;
        }

        // 5) Verrou d'écriture (rédacteur unique)
        var nom = AppSession.CurrentUser?.NomAffiche ?? "Utilisateur";
        // Taken only after login so the lock records who holds it; on failure the app still opens,
        // without writer rights.
        AppSession.Lock = WriteLock.TryAcquire(AppSession.LockFilePath, nom);

        // 6) Fenêtre principale avec recherche
        Application.Run(new MainForm());

        // Releases the lock once the main window closes, letting another instance become the
        // writer.
        AppSession.Lock?.Dispose();
    }
}

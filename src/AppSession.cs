/*
 * Session applicative : emplacement des bases, utilisateur connecté, verrou.
 */

#nullable disable

using System.Reflection;
using ScolarTE.Services;

namespace ScolarTE;

/// <summary>État global de la session : utilisateur connecté et verrou.</summary>
internal static class AppSession
{
    // Dossier de l'exécutable : là où se trouvent les .db et le .lock.
    public static string AppFolder { get; private set; } = "";
    public static string AnnuaireDbPath { get; private set; } = "";
    public static string TeDbPath { get; private set; } = "";
    public static string LockFilePath { get; private set; } = "";

    public static string Version { get; private set; } = "0.1.0";

    public static Utilisateur CurrentUser { get; set; }
    public static WriteLock Lock { get; set; }

    /// <summary>Établissement actif (id_etablissement) pour la signature des titres.</summary>
    public static long? EtablissementActifId { get; set; }

    /// <summary>Vrai si cette instance détient le verrou d'écriture (rédacteur).</summary>
    public static bool EstRedacteur => Lock?.IsHeld == true;

    public static void Initialize()
    {
        AppFolder = AppContext.BaseDirectory;
        // Both databases and the lock file sit beside the executable, so the install folder must
        // be writable.
        AnnuaireDbPath = Path.Combine(AppFolder, "annuaire.db");
        TeDbPath = Path.Combine(AppFolder, "te.db");
        LockFilePath = Path.Combine(AppFolder, "te.lock");

        // The "0.1.0" default stays when the assembly carries no version; only major.minor.build
        // is shown.
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        if (v != null)
            Version = $"{v.Major}.{v.Minor}.{v.Build}";
    }
}

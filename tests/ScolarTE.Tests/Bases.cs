using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Tests;

/// <summary>
/// Part de bases neuves, comme un premier démarrage : AppSession.Initialize puis
/// Db.EnsureDatabases, dans le dossier des tests. Les tests partagent ces fichiers : ils
/// tournent l'un après l'autre (voir AssemblyInfo).
/// </summary>
internal static class Bases
{
    public static void Neuves()
    {
        AppSession.Initialize();
        // Les connexions mises en pool garderaient les fichiers supprimés ouverts.
        SqliteConnection.ClearAllPools();
        foreach (var chemin in new[] { AppSession.TeDbPath, AppSession.AnnuaireDbPath })
            if (File.Exists(chemin)) File.Delete(chemin);
        Db.EnsureDatabases();
    }
}

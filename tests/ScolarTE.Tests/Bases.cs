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
        Effacer();
        Db.EnsureDatabases();
    }

    /// <summary>Supprime te.db et annuaire.db, sans les recréer.</summary>
    public static void Effacer()
    {
        AppSession.Initialize();
        // Les connexions mises en pool garderaient les fichiers supprimés ouverts.
        SqliteConnection.ClearAllPools();
        foreach (var chemin in new[] { AppSession.TeDbPath, AppSession.AnnuaireDbPath })
            if (File.Exists(chemin)) File.Delete(chemin);
    }

    /// <summary>Une valeur lue dans une base par une requête du test.</summary>
    public static object? Lire(string chemin, string sql)
    {
        using var cn = new SqliteConnection("Data Source=" + chemin);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}

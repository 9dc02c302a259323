using System;
using System.Data.Common;

using Microsoft.Data.Sqlite;

namespace ScolarTE.Data;

/// <summary>
/// Ouvre les deux bases SQLite (annuaire généré par SCOLAR-EXCEL, TE persistant),
/// et garantit leur création + migration au démarrage.
/// </summary>
internal static class Db
{
    public const int AnnuaireSchemaVersion = 1;
    /// <summary>
    /// Raising this needs a matching case in MigrerTe and the same change folded into Schema.Te,
    /// because a new file receives the full script and skips every migration.
    /// </summary>
    public const int TeSchemaVersion = 2;

    public static SqliteConnection OpenTe() => Open(AppSession.TeDbPath);
    public static SqliteConnection OpenAnnuaire() => Open(AppSession.AnnuaireDbPath);

    private static SqliteConnection Open(string path)
    {
        // The builder escapes the path, so it stays valid inside the connection string.
        SqliteConnectionStringBuilder b = new() { DataSource = path };
        SqliteConnection cn = new(b.ToString());
        // The connection is returned already open, and the caller must dispose it.
        cn.Open();
        return cn;
    }

    public static string Str(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? "" : reader.GetString(index);

    /// <summary>
    /// Crée les tables au premier démarrage et lance les migrations nécessaires.
    /// </summary>
    public static void EnsureDatabases()
    {
        EnsureDatabase(AppSession.TeDbPath, TeSchemaVersion, Schema.Te, MigrerTe);
        EnsureDatabase(AppSession.AnnuaireDbPath, AnnuaireSchemaVersion, Schema.Annuaire, null);
    }

    private static void MigrerTe(SqliteConnection cn, SqliteTransaction tx, int versionCible)
    {
        // Each case holds the script that raises the file from versionCible - 1 to versionCible;
        // for example, a version-1 file gets TeV2.
        string? script = versionCible switch
        {
            2 => Schema.TeV2,
            _ => null,
        };

        // An unknown target changes nothing here, but EnsureDatabase still writes that version
        // number afterwards.
        if (script is null)
        {
            return;
        }

        using SqliteCommand cmd = cn.CreateCommand();
        // The command must be tied to the open transaction, otherwise Microsoft.Data.Sqlite
        // refuses to execute it.
        cmd.Transaction = tx;
        cmd.CommandText = script;
        cmd.ExecuteNonQuery();
    }

    private static void EnsureDatabase(string path, int targetVersion, string schemaSql, Action<SqliteConnection, SqliteTransaction, int>? migrer)
    {
        using SqliteConnection cn = Open(path);
        int uv = GetUserVersion(cn);

        if (uv == 0)
        {
            ExecuterDansTransaction(cn, (connection, tx) =>
            {
                using SqliteCommand cmd = connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = schemaSql;
                cmd.ExecuteNonQuery();
            });
            // The version is written only after the commit, so a script that throws leaves it
            // unchanged.
            SetUserVersion(cn, targetVersion);
            return;
        }

        // Steps go one version at a time. For example, uv = 1 with a target of 2 gives a single
        // pass with versionCible = 2, and a file already at or above the target skips the loop.
        while (uv < targetVersion && migrer is not null)
        {
            int versionCible = uv + 1;
            ExecuterDansTransaction(cn, (connection, tx) => migrer(connection, tx, versionCible));
            SetUserVersion(cn, versionCible);
            uv = versionCible;
        }
    }

    private static void ExecuterDansTransaction(SqliteConnection connection, Action<SqliteConnection, SqliteTransaction> action)
    {
        using SqliteTransaction tx = connection.BeginTransaction();
        // If the action throws, Commit is skipped and disposing the transaction rolls the work
        // back.
        action(connection, tx);
        tx.Commit();
    }

    private static int GetUserVersion(SqliteConnection connection)
    {
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        object? res = cmd.ExecuteScalar();
        return res == null ? 0 : Convert.ToInt32(res);
    }

    private static void SetUserVersion(SqliteConnection connection, int version)
    {
        using SqliteCommand cmd = connection.CreateCommand();
        // The version is an int, so the concatenated text can only contain digits.
        cmd.CommandText = "PRAGMA user_version = " + version + ";";
        cmd.ExecuteNonQuery();
    }
}

/*
 * Checks database setup. On a fresh start both bases get their schema versions and titre_creances
 * has an exercice column. A te.db built by hand at version 1 is brought to version 2 by
 * EnsureDatabases and keeps its existing row.
 */
using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Tests;

public class BasesTests
{
    [Fact]
    public void Un_premier_demarrage_cree_les_deux_bases_a_leur_version()
    {
        Bases.Neuves();
        Assert.Equal((long)Db.TeSchemaVersion, Bases.Lire(AppSession.TeDbPath, "PRAGMA user_version;"));
        Assert.Equal((long)Db.AnnuaireSchemaVersion, Bases.Lire(AppSession.AnnuaireDbPath, "PRAGMA user_version;"));
        Assert.Equal(1L, Bases.Lire(AppSession.TeDbPath,
            "SELECT COUNT(*) FROM pragma_table_info('titre_creances') WHERE name = 'exercice';"));
    }

    [Fact]
    public void Une_base_te_en_version_1_passe_en_version_2_et_garde_ses_lignes()
    {
        Bases.Effacer();
        using (var cn = new SqliteConnection("Data Source=" + AppSession.TeDbPath))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"CREATE TABLE titre_creances (id INTEGER PRIMARY KEY AUTOINCREMENT,
                id_titre INTEGER NOT NULL, objet TEXT, reference TEXT, date_creance TEXT, compte TEXT, montant INTEGER);
                INSERT INTO titre_creances (id_titre, objet, montant) VALUES (1, 'Demi-pension', 12050);
                PRAGMA user_version = 1;";
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools releases the setup connection's hold on the file before
        // EnsureDatabases opens it.
        SqliteConnection.ClearAllPools();

        Db.EnsureDatabases();

        Assert.Equal(2L, Bases.Lire(AppSession.TeDbPath, "PRAGMA user_version;"));
        // The row inserted with montant 12050 is read back with exercice NULL, so the migration
        // added the column empty and left the old value intact.
        Assert.Equal(12050L, Bases.Lire(AppSession.TeDbPath, "SELECT montant FROM titre_creances WHERE exercice IS NULL;"));
    }
}

/*
 * Runs the four-file import through the Opale helper and checks three things: the counts it
 * returns, the rows read back from the directory database with raw SQL, and that a failed import
 * keeps the data already loaded.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class ImportTests
{
    private static object? Annuaire(string sql) => Bases.Lire(AppSession.AnnuaireDbPath, sql);

    [Fact]
    public void Import_des_quatre_fichiers_csv()
    {
        Bases.Neuves();
        var r = Opale.Importer(Opale.Ecrire());

        // Le doublon de tiers est écarté, ainsi que les créances soldées ou négatives.
        Assert.Equal((3, 1, 2, 2), (r.Tiers, r.Bancaire, r.Liens, r.Creances));
        // Four identity rows give three tiers because the row with the repeated id is dropped and
        // the first one kept, as the DUPONT name shows; the quoted address keeps its inner
        // semicolon.
        Assert.Equal("DUPONT", Annuaire("SELECT nom FROM tiers WHERE id_tiers = '1000000002';"));
        Assert.Equal("3 rue Haute; bât. B", Annuaire("SELECT adresse1 FROM tiers WHERE id_tiers = '1000000002';"));
        // Amounts are stored in cents: "1 034,00" becomes 103400.
        Assert.Equal(103400L, Annuaire("SELECT montant_du FROM creances WHERE reference = 'F2026-002';"));

        var c = ImportService.CompterAnnuaire();
        Assert.Equal((3, 1, 2, 2), (c.Tiers, c.Bancaire, c.Liens, c.Creances));
    }

    [Fact]
    public void Import_des_memes_fichiers_en_xlsx()
    {
        Bases.Neuves();
        var r = Opale.Importer(Opale.Ecrire(".xlsx"));

        Assert.Equal((3, 1, 2, 2), (r.Tiers, r.Bancaire, r.Liens, r.Creances));
        // In the workbook the amounts are numeric cells, yet the sum is the same, 12050 + 103400 =
        // 115450 cents; the due date, written as text, comes back unchanged.
        Assert.Equal(115450L, Annuaire("SELECT SUM(montant_du) FROM creances;"));
        Assert.Equal("15/10/2026", Annuaire("SELECT echeance FROM creances WHERE reference = 'F2026-001';"));
    }

    [Fact]
    public void Un_fichier_manquant_ou_incomplet_laisse_l_annuaire_en_place()
    {
        Bases.Neuves();
        var fichiers = Opale.Ecrire();
        Opale.Importer(fichiers);

        // Renaming the balance column makes the import throw, and the two receivables from the
        // first import are still counted afterwards.
        var sansSolde = Opale.Ecrire(ygpie1: Opale.Ygpie1.Replace("Solde débit", "Solde"));
        Assert.Throws<InvalidDataException>(() => Opale.Importer(sansSolde));
        Assert.Equal(2, ImportService.CompterAnnuaire().Creances);

        var manquant = (string[])fichiers.Clone();
        manquant[1] = Path.Combine(AppSession.AppFolder, "absent.csv");
        Assert.Throws<FileNotFoundException>(() => Opale.Importer(manquant));
        Assert.Equal(3, ImportService.CompterAnnuaire().Tiers);
    }

    [Fact]
    public void Vider_l_annuaire()
    {
        Bases.Neuves();
        Opale.Importer(Opale.Ecrire());
        ImportService.ViderImports();
        var c = ImportService.CompterAnnuaire();
        Assert.Equal((0, 0, 0, 0), (c.Tiers, c.Bancaire, c.Liens, c.Creances));
    }
}

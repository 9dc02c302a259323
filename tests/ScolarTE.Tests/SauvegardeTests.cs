/*
 * Checks the daily backup: one copy named after today's date, kept as first written when called
 * again the same day, and pruning that leaves the 30 newest copies.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class SauvegardeTests
{
    private static string Dossier => Path.Combine(AppSession.AppFolder, "Sauvegardes");

    [Fact]
    public void Une_copie_par_jour_la_premiere_est_gardee()
    {
        Bases.Neuves();
        // Removing the folder first keeps copies from earlier runs out of the file counts.
        if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);

        SauvegardeService.SauvegardeQuotidienne();
        var copie = Path.Combine(Dossier, $"te-{DateTime.Now:yyyy-MM-dd}.db");
        Assert.True(File.Exists(copie));
        var premiere = File.ReadAllBytes(copie);

        UserService.CreerUtilisateur("admin", "Marie Martin", "secret", UserService.RoleAdmin);
        SauvegardeService.SauvegardeQuotidienne();
        Assert.Equal(premiere, File.ReadAllBytes(copie));
        Assert.Single(Directory.GetFiles(Dossier));
    }

    [Fact]
    public void Seules_les_30_copies_les_plus_recentes_restent()
    {
        Bases.Neuves();
        if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
        Directory.CreateDirectory(Dossier);
        // Thirty-one old copies plus today's make 32; keeping 30 drops te-2020-01-01 and
        // te-2020-01-02, and names sort by date because the day is padded to two digits.
        for (var i = 1; i <= 31; i++)
            File.WriteAllText(Path.Combine(Dossier, $"te-2020-01-{i:D2}.db"), "");

        SauvegardeService.SauvegardeQuotidienne();

        var restantes = Directory.GetFiles(Dossier).Select(Path.GetFileName).OrderBy(n => n).ToList();
        Assert.Equal(30, restantes.Count);
        Assert.Equal("te-2020-01-03.db", restantes[0]);
        Assert.Contains($"te-{DateTime.Now:yyyy-MM-dd}.db", restantes);
    }
}

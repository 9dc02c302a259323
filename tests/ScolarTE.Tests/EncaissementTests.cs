/*
 * Checks that the status follows the payments. On a titre of 100, a payment of 40 gives Partiel;
 * 60 more gives Solde with Reste 0; deleting every payment returns it to Emis. A titre set to
 * Archive keeps that status even when fully paid.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class EncaissementTests
{
    [Fact]
    public void Le_statut_suit_les_encaissements()
    {
        Bases.Neuves();
        var id = Titres.Creer(0, "", 100m);

        EncaissementService.Ajouter(id, 40m, "Chèque", "123", "2026-12-01", "Marie Martin");
        Assert.Equal(Statut.Partiel, TitreService.Charger(id)!.Statut);

        EncaissementService.Ajouter(id, 60m, "Virement", "", "2026-12-02", "Marie Martin");
        var solde = TitreService.Charger(id)!;
        Assert.Equal(Statut.Solde, solde.Statut);
        Assert.Equal(0m, solde.Reste);

        foreach (var e in solde.Encaissements)
            EncaissementService.Supprimer(e.Id, id);
        var emis = TitreService.Charger(id)!;
        Assert.Equal(Statut.Emis, emis.Statut);
        Assert.Empty(emis.Encaissements);
    }

    [Fact]
    public void Un_titre_archive_garde_son_statut()
    {
        Bases.Neuves();
        var id = Titres.Creer(0, "", 100m);
        TitreService.MettreAJourStatut(id, Statut.Archive);
        EncaissementService.Ajouter(id, 100m, "Espèces", "", "2026-12-01", "Marie Martin");
        Assert.Equal(Statut.Archive, TitreService.Charger(id)!.Statut);
    }
}

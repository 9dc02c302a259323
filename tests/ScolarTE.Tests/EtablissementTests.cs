/*
 * Checks establishment persistence: a first save returns a new positive id, a save with that id
 * updates the same row, and Lister(true) leaves out inactive records.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class EtablissementTests
{
    [Fact]
    public void Creation_modification_et_liste_des_etablissements()
    {
        Bases.Neuves();
        var e = new Etablissement { Intitule = "Lycée Victor Hugo", Commune = "PARIS", OrdNom = "Jean Valjean" };
        // Storing the returned id on e is what makes the later save an update instead of a second
        // insert.
        e.Id = EtablissementService.Enregistrer(e);
        Assert.True(e.Id > 0);

        e.Commune = "LYON";
        Assert.Equal(e.Id, EtablissementService.Enregistrer(e));
        var relu = EtablissementService.Charger(e.Id)!;
        Assert.Equal("LYON", relu.Commune);
        Assert.Equal("Jean Valjean", relu.OrdNom);

        EtablissementService.Enregistrer(new Etablissement { Intitule = "Ancien collège", Actif = false });
        Assert.Equal(2, EtablissementService.Lister().Count);
        Assert.Equal(new[] { e.Id }, EtablissementService.Lister(true).Select(x => x.Id));
        Assert.Null(EtablissementService.Charger(999));
    }
}

/*
 * Covers titles from creation to listing: a title built from imported directory data as the
 * creation form does, private parsing helpers of the manual form reached by reflection, amount
 * parsing, and list filtering with computed totals.
 */
using System.Reflection;
using PdfSharp.Pdf.IO;
using ScolarTE.Forms;
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class TitreTests
{
    [Fact]
    public void Nouveau_titre_depuis_l_annuaire()
    {
        Bases.Neuves();
        Opale.Importer(Opale.Ecrire());

        // Only the student appears in the link file, so the search returns one entry; the unpaid
        // total is 120.50 + 1034.00 = 1154.50, the zero and negative balances having been left out
        // at import.
        var eleve = Assert.Single(AnnuaireService.RechercherEleves("Dup"));
        Assert.Equal(("DUPONT Léa", 2, 1154.50m), (eleve.NomComplet, eleve.NbResponsables, eleve.TotalImpaye));
        var resps = AnnuaireService.ResponsablesDeLEleve(eleve.IdTiers);
        Assert.Equal(new[] { "DUPONT Jean", "MARTIN Sophie" }, resps.Select(r => r.NomComplet));
        var creances = AnnuaireService.CreancesImpayeesDeLEleve(eleve.IdTiers);
        Assert.Equal(new[] { 120.50m, 1034.00m }, creances.Select(c => c.MontantDu));

        // Comme TitreCreationForm : les responsables cochés, les créances choisies.
        var t = new Titre { EleveIdTiers = eleve.IdTiers, EleveNom = eleve.Nom, ElevePrenom = eleve.Prenom, EtabIntitule = "Lycée Victor Hugo" };
        // Debtors are added in reverse, and the reloaded title returns them in that same order, so
        // storage keeps insertion order rather than sorting by name.
        foreach (var r in Enumerable.Reverse(resps))
            t.Debiteurs.Add(new TitreDebiteur { IdTiers = r.IdTiers, Nom = r.Nom, Prenom = r.Prenom, Adresse1 = r.Adresse1, CodePostal = r.CodePostal, Ville = r.Ville });
        foreach (var c in creances)
            t.Creances.Add(new TitreCreance { Objet = "Restauration scolaire", Reference = c.Reference, Compte = c.Compte, Montant = c.MontantDu });
        var (id, reference) = TitreService.Creer(t);
        // On fresh data the first reference of the year ends in 001; the blank title created at
        // the end takes 002.
        Assert.Equal($"TE-{DateTime.Now.Year}-001", reference);

        var charge = TitreService.Charger(id)!;
        Assert.Equal(new[] { "MARTIN Sophie", "DUPONT Jean" }, charge.Debiteurs.Select(d => d.NomComplet));
        Assert.Equal(new[] { "F2026-001", "F2026-002" }, charge.Creances.Select(c => c.Reference));
        Assert.Equal((1154.50m, 0m, Statut.Emis), (charge.Total, charge.Encaisse, charge.Statut));

        var pdf = Path.Combine(AppSession.AppFolder, "PDF", reference + ".pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
        TitrePdf.Generer(charge, pdf);
        Assert.Equal(1, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);

        Assert.Equal($"TE-{DateTime.Now.Year}-002", TitreService.Creer(new Titre()).reference);
    }

    [Fact]
    public void Saisie_manuelle_adresse_et_montants()
    {
        // Looks up private static methods by name, so renaming one in TitreManuelForm fails only
        // when this test runs.
        object? Appel(string methode, string texte) => typeof(TitreManuelForm)
            .GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { texte });

        // La dernière ligne « CP VILLE » donne le code postal et la ville, pas une ligne d'adresse.
        const string adresse = "3 rue Haute\r\nBât. B\r\n75005  PARIS 5E";
        // The double space in the last line is not carried into the city, and with only two street
        // lines the third part comes back empty.
        Assert.Equal(("3 rue Haute", "Bât. B", ""), ((string, string, string))Appel("SplitAdresse", adresse)!);
        Assert.Equal("75005", Appel("ExtraireCp", adresse));
        Assert.Equal("PARIS 5E", Appel("ExtraireVille", adresse));

        // Chaque montant doit être > 0 : un texte négatif ou illisible est refusé.
        Assert.Equal(1234.50m, Montant.DepuisTexte("1 234,50"));
        Assert.Equal(12.50m, Montant.DepuisTexte("12,50 €"));
        Assert.Equal(12.5m, Montant.DepuisTexte("12.5"));
        Assert.Equal(-12.50m, Montant.DepuisTexte("-12,50"));
        Assert.Equal(0m, Montant.DepuisTexte("douze"));
        Assert.Equal(0m, Montant.DepuisTexte(""));
        // A half cent rounds up: 10.125 gives 1012.5 cents, stored as 1013.
        Assert.Equal(1013L, Montant.EnCentimes(10.125m));
    }

    [Fact]
    public void Liste_des_titres_filtres_et_totaux()
    {
        Bases.Neuves();
        var a = EtablissementService.Enregistrer(new Etablissement { Intitule = "Lycée A" });
        var b = EtablissementService.Enregistrer(new Etablissement { Intitule = "Lycée B" });
        var t1 = Titres.Creer(a, "2026-01-10", 100m);
        var t2 = Titres.Creer(a, "2026-03-05", 120m, 80m);
        var t3 = Titres.Creer(b, "2026-02-01", 80m);
        EncaissementService.Ajouter(t2, 50m, "Chèque", "", "2026-03-06", "Marie Martin");

        // Listing orders titles by creation date, newest first: 03-05, 02-01, 01-10.
        Assert.Equal(new[] { t2, t3, t1 }, TitreService.ListerLignes().Select(l => l.Id));
        Assert.Equal(new[] { t2, t1 }, TitreService.ListerLignes(a).Select(l => l.Id));
        // Only t2 is partly paid: 120 + 80 = 200 owed, 50 paid, 150 left.
        var partiel = Assert.Single(TitreService.ListerLignes(null, Statut.Partiel));
        Assert.Equal((t2, 200m, 50m, 150m, "DUPONT Jean"),
            (partiel.Id, partiel.Total, partiel.Encaisse, partiel.Reste, partiel.Debiteurs));
    }
}

/*
 * Generates each PDF report into a Rapports folder and checks its page count with PdfSharp, so
 * these tests pin both that every report writes and how many rows fit before a page break.
 */
using PdfSharp.Pdf.IO;
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class RapportTests
{
    private static string Chemin(string nom)
    {
        var dossier = Path.Combine(AppSession.AppFolder, "Rapports");
        Directory.CreateDirectory(dossier);
        return Path.Combine(dossier, nom + ".pdf");
    }

    private static int Pages(string chemin) => PdfReader.Open(chemin, PdfDocumentOpenMode.Import).PageCount;

    /// <summary>
    /// Dates go to the services as yyyy-MM-dd text, the same format the other tests pass literally.
    /// </summary>
    private static readonly string Aujourdhui = DateTime.Today.ToString("yyyy-MM-dd");

    [Fact]
    public void Les_cinq_rapports_s_ecrivent()
    {
        Bases.Neuves();
        var etab = EtablissementService.Enregistrer(new Etablissement { Intitule = "Lycée Victor Hugo" });
        // Two titles of 100 and 60, with a payment of 40 on the first, give the reports data while
        // staying on one page.
        var id = Titres.Creer(etab, Aujourdhui, 100m);
        Titres.Creer(etab, Aujourdhui, 60m);
        EncaissementService.Ajouter(id, 40m, "Chèque", "12", Aujourdhui, "Marie Martin");

        // Each entry pairs a file name with a report method of the same signature, so all five run
        // through one loop with the same establishment filter.
        var rapports = new (string, Action<string, RapportPdf.Filtres>)[]
        {
            ("liste-te", RapportPdf.ListeTe),
            ("restes-a-recouvrer", RapportPdf.EtatRestesARecouvrer),
            ("synthese-recouvrement", RapportPdf.SyntheseRecouvrement),
            ("journal-encaissements", RapportPdf.JournalEncaissements),
            ("te-par-annee", RapportPdf.EtatTeParAnnee),
        };
        foreach (var (nom, generer) in rapports)
        {
            generer(Chemin(nom), new RapportPdf.Filtres { EtablissementId = etab, EtabIntitule = "Lycée Victor Hugo" });
            Assert.Equal(1, Pages(Chemin(nom)));
        }
    }

    [Fact]
    public void Une_longue_liste_passe_sur_une_seconde_page()
    {
        Bases.Neuves();
        // Thirty titles overflow the first page of the list.
        for (var i = 0; i < 30; i++) Titres.Creer(0, Aujourdhui, 10m);
        RapportPdf.ListeTe(Chemin("liste-longue"), new RapportPdf.Filtres());
        Assert.Equal(2, Pages(Chemin("liste-longue")));
    }

    [Fact]
    public void Une_synthese_de_vingt_etablissements_passe_sur_une_seconde_page()
    {
        Bases.Neuves();
        // Les formulaires figent l'intitulé de l'établissement dans le titre ; la synthèse groupe sur lui.
        for (var i = 0; i < 20; i++)
        {
            var t = new Titre { EtabIntitule = $"Collège n° {i}", DateCreation = Aujourdhui, EleveNom = "DUPONT" };
            t.Creances.Add(new TitreCreance { Objet = "Restauration scolaire", Montant = 10m });
            TitreService.Creer(t);
        }
        // Twenty distinct establishment titles give twenty synthesis rows, which need a second
        // page.
        RapportPdf.SyntheseRecouvrement(Chemin("synthese-longue"), new RapportPdf.Filtres());
        Assert.Equal(2, Pages(Chemin("synthese-longue")));
    }

    [Fact]
    public void Le_journal_ne_garde_que_les_encaissements_de_la_periode()
    {
        Bases.Neuves();
        var an = DateTime.Today.Year;
        var id = Titres.Creer(0, $"{an}-01-05", 1000m);
        // 28 lignes tiennent sur deux pages ; les 56 en demanderaient trois.
        for (var i = 0; i < 28; i++)
        {
            EncaissementService.Ajouter(id, 1m, "Chèque", "", $"{an}-02-10", "Marie Martin");
            EncaissementService.Ajouter(id, 1m, "Chèque", "", $"{an - 1}-12-10", "Marie Martin");
        }
        // Only the 28 payments dated in the current year fall between 1 January and 31 December;
        // the 28 from December of the previous year must be left out for the count to stay at two
        // pages.
        var f = new RapportPdf.Filtres { DateDebut = new DateTime(an, 1, 1), DateFin = new DateTime(an, 12, 31) };
        RapportPdf.JournalEncaissements(Chemin("journal-periode"), f);
        Assert.Equal(2, Pages(Chemin("journal-periode")));
    }
}

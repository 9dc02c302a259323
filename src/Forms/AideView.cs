/*
 * Builds the help tab as a fixed header panel above a scrolling single column of titled
 * paragraphs. Each Section call appends a bold heading label and a muted body label, so sections
 * show in call order. The file-location and version sections copy AppSession.AppFolder and
 * AppSession.Version into label text once, at construction, and AideTests searches that text.
 */
namespace ScolarTE.Forms;

/// <summary>Onglet Aide : la marche à suivre, l'emplacement des fichiers et la version.</summary>
internal sealed class AideView : UserControl
{
    public AideView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // The padding keeps both the header and the section column away from the tab's edges,
        // since both panels are docked inside it.
        Padding = new Padding(26, 22, 26, 20);

        // TopDown with WrapContents off stacks every label in one column instead of starting a
        // second one, and AutoScroll adds a vertical scroll bar once the sections are taller than
        // the tab.
        var corps = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White,
        };
        // Sections are numbered by hand in their titles, so inserting one means renumbering the
        // titles that follow.
        Section(corps, "1. Réglages",
            "Créez d'abord l'établissement émetteur (« + Nouvel établissement ») : coordonnées, signataires, " +
            "comptable chargé du recouvrement et moyens de règlement. Le premier établissement actif devient " +
            "celui de la session ; il figure dans l'en-tête et ses données sont figées dans chaque titre émis. " +
            "L'administrateur y gère aussi les comptes utilisateurs (« Utilisateurs… »).");
        Section(corps, "2. Import Op@le",
            "Choisissez les quatre fichiers exportés d'Op@le (YGTIA6, YGTID2, YELRECB, YGPIE1), au format .xlsx, " +
            ".xls ou .csv séparé par des points-virgules, puis « Lancer l'import ». L'annuaire est remplacé en une " +
            "seule transaction : en cas d'erreur, les données précédentes restent en place.");
        Section(corps, "3. Nouveau TE",
            "Recherchez l'élève, cochez le ou les débiteurs solidaires et les créances impayées à inclure, puis " +
            "« Générer le titre exécutoire ». Sans l'annuaire, « Titres exécutoires » → « Saisie manuelle… » permet " +
            "de tout saisir. Le PDF est enregistré dans le dossier PDF, puis la fiche du titre s'ouvre.");
        Section(corps, "4. La fiche et ses encaissements",
            "Double-cliquez un titre de la liste pour ouvrir sa fiche : débiteurs, créances, encaissements, totaux " +
            "et taux de recouvrement. « + Encaissement » enregistre un règlement (chèque, virement, espèces) ou " +
            "supprime celui saisi par erreur ; le statut suit : Émis, Partiel, Soldé.");
        Section(corps, "5. Rapports",
            "Choisissez le rapport, l'établissement, le statut et la période, puis « Générer le PDF » : le fichier " +
            "est enregistré dans le dossier Rapports et s'ouvre.");
        Section(corps, "Lecture seule",
            "Un seul poste écrit à la fois : le premier ouvert est en « Mode rédacteur », les suivants sont en " +
            "lecture seule jusqu'à sa fermeture.");
        // The folder path is concatenated into the label when the view is built and is not updated
        // if AppSession changes later.
        Section(corps, "Emplacement des fichiers",
            AppSession.AppFolder + "\n" +
            "  te.db : titres, encaissements, établissements et comptes\n" +
            "  annuaire.db : annuaire importé d'Op@le\n" +
            "  PDF : un fichier par titre exécutoire\n" +
            "  Rapports : les rapports générés\n" +
            "  Sauvegardes : une copie de te.db par jour, les 30 dernières conservées");
        Section(corps, "Version", "ScolarTE version " + AppSession.Version);

        // A height of 64 leaves room for the title at y = 0 and the subtitle label placed at y =
        // 34.
        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var titre = Ui.TitleLabel("Aide");
        titre.Location = new Point(0, 0);
        head.Controls.Add(titre);
        head.Controls.Add(new Label
        {
            Text = "Comment travailler avec ScolarTE, dans l'ordre.",
            ForeColor = Ui.Muted,
            Location = new Point(0, 34),
            AutoSize = true,
        });

        // Le Fill d'abord, l'entête ensuite : il se cale en haut.
        Controls.Add(corps);
        Controls.Add(head);
    }

    /// <summary>
    /// Adds one heading label and one body label to the column, in that order.
    /// </summary>
    private static void Section(FlowLayoutPanel corps, string titre, string texte)
    {
        // The heading margin (8 above, 4 below) separates it from the previous section's body and
        // ties it to its own.
        corps.Controls.Add(new Label
        {
            Text = titre,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = Ui.Texte,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 4),
        });
        // A maximum width of 720 with height 0 lets AutoSize wrap long text at 720 pixels while
        // growing freely in height.
        corps.Controls.Add(new Label
        {
            Text = texte,
            ForeColor = Ui.Muted,
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Margin = new Padding(0, 0, 0, 8),
        });
    }
}

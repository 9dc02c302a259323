/*
 * Lets the user pick one of five PDF report types, an establishment or all of them, a status or
 * all of them, and a date range, then writes the report to a timestamped file under the
 * application's Rapports folder and opens it. The combo boxes hold small wrapper items whose
 * ToString gives the displayed text while carrying the report type or establishment id. Changing
 * the report type refreshes a description line. Generer gathers every selection into
 * RapportPdf.Filtres and dispatches on the type, and generation errors are reported in a message
 * box.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

internal sealed class RapportsView : UserControl
{
    /// <summary>
    /// Generer casts its selection directly to RapportItem.
    /// </summary>
    private readonly ComboBox _rapport = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Starts with a null-id entry meaning every establishment, followed by one entry per
    /// establishment returned by Lister(false).
    /// </summary>
    private readonly ComboBox _etab = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Mixes the literal Tous at index 0 with Statut values; index 0 or no selection means no
    /// status filter.
    /// </summary>
    private readonly ComboBox _statut = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _dateDebut = new() { Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker _dateFin = new() { Format = DateTimePickerFormat.Short };
    private readonly Label _description = new() { AutoSize = false, ForeColor = Ui.Muted };

    public RapportsView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(26, 22, 26, 20);

        // Fill ajouté avant le Dock=Top pour qu'il soit docké en dernier (évite les soucis de z-order).
        Controls.Add(BuildFormulaire());
        Controls.Add(BuildEntete());

        // The handler is attached before index 0 is set, and the items already exist from
        // BuildFormulaire, so the description is filled during construction.
        _rapport.SelectedIndexChanged += (_, _) => MajDescription();
        _rapport.SelectedIndex = 0;
    }

    private static Panel BuildEntete()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var t = Ui.TitleLabel("Rapports");
        t.Location = new Point(0, 0);
        var s = new Label { Text = "Génère un PDF à partir des titres exécutoires et des encaissements.", ForeColor = Ui.Muted, Location = new Point(0, 32), AutoSize = true };
        p.Controls.Add(t);
        p.Controls.Add(s);
        return p;
    }

    private Panel BuildFormulaire()
    {
        // Fill: prend tout l'espace restant sous l'entête (évite un chevauchement avec la zone du haut).
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        panel.AutoScroll = true;
        AjouterChamp(panel, "Type de rapport", _rapport, 0);
        _rapport.Items.AddRange(new object[]
        {
            new RapportItem("Liste des TE émis", TypeRapport.Liste),
            new RapportItem("État des restes à recouvrer", TypeRapport.Restes),
            new RapportItem("Synthèse du recouvrement", TypeRapport.Synthese),
            new RapportItem("Journal des encaissements", TypeRapport.Journal),
            new RapportItem("État des TE émis par année", TypeRapport.ParAnnee)
        });
        // Sits between the report type box, which ends at 46, and the establishment label at 116;
        // anchored left and right, it widens with the panel.
        _description.SetBounds(0, 64, 720, 36);
        _description.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _description.Font = new Font("Segoe UI", 9F, FontStyle.Italic);
        panel.Controls.Add(_description);

        AjouterChamp(panel, "Établissement", _etab, 116);
        _etab.Items.Add(new EtabItem(null, "Tous les établissements"));
        foreach (var e in EtablissementService.Lister(false))
            _etab.Items.Add(new EtabItem(e.Id, e.Intitule));
        _etab.SelectedIndex = 0;

        AjouterChamp(panel, "Statut (laisser \"Tous\" pour inclure tout)", _statut, 180);
        _statut.Items.AddRange(new object[] { "Tous", Statut.Emis, Statut.Partiel, Statut.Solde, Statut.Archive });
        _statut.SelectedIndex = 0;

        var labelDates = Ui.FieldLabel("Période");
        labelDates.Location = new Point(0, 244);
        panel.Controls.Add(labelDates);

        _dateDebut.SetBounds(0, 264, 160, 26);
        _dateDebut.Font = new Font("Segoe UI", 9.5F);
        // The period defaults to 1 January of the current year through today.
        _dateDebut.Value = new DateTime(DateTime.Today.Year, 1, 1);
        panel.Controls.Add(_dateDebut);
        var lbl = new Label { Text = "→", Location = new Point(168, 268), AutoSize = true, ForeColor = Ui.Muted };
        panel.Controls.Add(lbl);
        _dateFin.SetBounds(196, 264, 160, 26);
        _dateFin.Font = new Font("Segoe UI", 9.5F);
        _dateFin.Value = DateTime.Today;
        panel.Controls.Add(_dateFin);

        var btn = Ui.SuccessButton("Générer le PDF");
        btn.SetBounds(0, 312, 200, 36);
        btn.Click += (_, _) => Generer();
        panel.Controls.Add(btn);

        return panel;
    }

    private static void AjouterChamp(Control parent, string libelle, ComboBox box, int y)
    {
        var l = Ui.FieldLabel(libelle); l.Location = new Point(0, y); parent.Controls.Add(l);
        box.SetBounds(0, y + 20, 360, 26);
        box.Font = new Font("Segoe UI", 9.5F);
        parent.Controls.Add(box);
    }

    private void MajDescription()
    {
        // No selection falls to the default arm and clears the text.
        _description.Text = (_rapport.SelectedItem as RapportItem)?.Type switch
        {
            TypeRapport.Liste => "Tableau complet des TE de la période, avec total, encaissé, reste, statut.",
            TypeRapport.Restes => "TE non soldés (statut ≠ Archivé, reste > 0) avec ancienneté. La période n'est pas appliquée.",
            TypeRapport.Synthese => "KPI globaux + détail par établissement + répartition par statut.",
            TypeRapport.Journal => "Tous les encaissements de la période, par date croissante.",
            TypeRapport.ParAnnee => "TE émis groupés par année (total, recouvré, taux). La période n'est pas appliquée.",
            _ => ""
        };
    }

    private void Generer()
    {
        // etabItem is null only when nothing is selected; then no id is sent and the fallback
        // title is used.
        var etabItem = _etab.SelectedItem as EtabItem;
        var filtres = new RapportPdf.Filtres
        {
            DateDebut = _dateDebut.Value.Date,
            DateFin = _dateFin.Value.Date,
            EtablissementId = etabItem?.Id,
            EtabIntitule = etabItem?.Texte ?? "Tous établissements",
            Statut = _statut.SelectedIndex <= 0 ? null : (string)_statut.SelectedItem!
        };

        // The constructor selects index 0, so a type is set from the start.
        var type = ((RapportItem)_rapport.SelectedItem!).Type;
        string nomFic = type switch
        {
            TypeRapport.Liste => "liste-te",
            TypeRapport.Restes => "restes-a-recouvrer",
            TypeRapport.Synthese => "synthese-recouvrement",
            TypeRapport.Journal => "journal-encaissements",
            TypeRapport.ParAnnee => "te-par-annee",
            _ => "rapport"
        };
        string dossier = System.IO.Path.Combine(AppSession.AppFolder, "Rapports");
        // CreateDirectory does nothing when the folder already exists.
        System.IO.Directory.CreateDirectory(dossier);
        // The name is the type prefix followed by local time in yyyyMMdd-HHmmss form, so two
        // generations within the same second produce the same path.
        string fichier = System.IO.Path.Combine(dossier, $"{nomFic}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

        try
        {
            // Only generation and opening are inside the try; folder creation and naming above are
            // not.
            Cursor = Cursors.WaitCursor;
            switch (type)
            {
                case TypeRapport.Liste: RapportPdf.ListeTe(fichier, filtres); break;
                case TypeRapport.Restes: RapportPdf.EtatRestesARecouvrer(fichier, filtres); break;
                case TypeRapport.Synthese: RapportPdf.SyntheseRecouvrement(fichier, filtres); break;
                case TypeRapport.Journal: RapportPdf.JournalEncaissements(fichier, filtres); break;
                case TypeRapport.ParAnnee: RapportPdf.EtatTeParAnnee(fichier, filtres); break;
            }
            Cursor = Cursors.Default;
            // The file is opened only after generation returns without an exception.
            Ui.OuvrirFichier(fichier);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            MessageBox.Show("Génération impossible :\n" + ex.Message, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Each value needs a combo item, a description, a file prefix and a RapportPdf call; a value
    /// left out of a switch falls to its default arm: empty description, the rapport prefix and no
    /// generation call.
    /// </summary>
    private enum TypeRapport { Liste, Restes, Synthese, Journal, ParAnnee }

    private sealed class RapportItem
    {
        public string Texte { get; }
        public TypeRapport Type { get; }
        public RapportItem(string t, TypeRapport ty) { Texte = t; Type = ty; }
        /// <summary>
        /// ToString supplies the text the combo box displays.
        /// </summary>
        public override string ToString() => Texte;
    }

    private sealed class EtabItem
    {
        /// <summary>
        /// A null Id stands for all establishments.
        /// </summary>
        public long? Id { get; }
        public string Texte { get; }
        public EtabItem(long? id, string t) { Id = id; Texte = t; }
        public override string ToString() => Texte;
    }
}

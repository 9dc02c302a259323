/*
 * A WinForms view that lists enforceable titles in a grid, filtered by establishment, status and
 * free text. The constructor builds the title bar, toolbar, filter bar and grid, and then loads
 * data once. A change to either combo box calls Charger, which queries TitreService again and
 * stores the rows in _toutes. Typing in the search box calls only Afficher, which filters _toutes
 * in memory without a new query. Each grid row keeps the title's Id in its Tag, so the button and
 * a double-click both open the record through the parent form.
 */
using ScolarTE.Services;
namespace ScolarTE.Forms
{
    // Liste des Titres exécutoires avec statut.
    // Filtre : Établissement (combo) + Statut + Recherche. Double-clic ⇒ fiche.
    internal sealed class TitreListView : UserControl
    {
        private readonly MainForm _parent;
        private readonly ComboBox _filtreEtab = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _filtreStatut = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _recherche = Ui.Input();
        private readonly DataGridView _grille = Ui.Grid();
        /// <summary>
        /// Holds the last service result for the current establishment and status, so the text
        /// search can filter it without querying again.
        /// </summary>
        private List<TitreLigne> _toutes = new();

        public TitreListView(MainForm parent)
        {
            _parent = parent;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Padding = new Padding(26, 22, 26, 20);

            var titreBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            var titre = Ui.TitleLabel("Titres exécutoires");
            titre.Location = new Point(0, 0);
            titreBar.Controls.Add(titre);

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
            var btnNouveau = Ui.PrimaryButton("+  Nouveau TE (annuaire)");
            btnNouveau.SetBounds(0, 8, 200, 34);
            btnNouveau.Enabled = AppSession.EstRedacteur;            // rôle CONSULTATION ne crée pas
            btnNouveau.Click += (_, _) => _parent.NouveauTE();
            toolbar.Controls.Add(btnNouveau);
            var btnNouveauManuel = Ui.SecondaryButton("Saisie manuelle…");
            btnNouveauManuel.SetBounds(212, 8, 170, 34);
            btnNouveauManuel.Enabled = AppSession.EstRedacteur;      // rôle CONSULTATION ne crée pas
            btnNouveauManuel.Click += (_, _) => _parent.NouveauTEManuel();
            toolbar.Controls.Add(btnNouveauManuel);
            var btnOuvrir = Ui.SecondaryButton("Ouvrir la fiche");
            btnOuvrir.SetBounds(394, 8, 140, 34);
            btnOuvrir.Click += (_, _) => OuvrirSelection();
            toolbar.Controls.Add(btnOuvrir);

            // Barre de filtres
            var filtres = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
            var lblE = Ui.FieldLabel("Établissement"); lblE.Location = new Point(0, 8); filtres.Controls.Add(lblE);
            _filtreEtab.Location = new Point(0, 28); _filtreEtab.Size = new Size(240, 26);
            _filtreEtab.Font = new Font("Segoe UI", 9.5f); filtres.Controls.Add(_filtreEtab);
            var lblS = Ui.FieldLabel("Statut"); lblS.Location = new Point(258, 8); filtres.Controls.Add(lblS);
            _filtreStatut.Location = new Point(258, 28); _filtreStatut.Size = new Size(140, 26);
            _filtreStatut.Font = new Font("Segoe UI", 9.5f);
            // "Tous" at index 0 means no status filter, because Charger turns any index of 0 or
            // less into a null status.
            _filtreStatut.Items.AddRange(new object[] { "Tous", Statut.Emis, Statut.Partiel, Statut.Solde, Statut.Archive });
            _filtreStatut.SelectedIndex = 0;
            filtres.Controls.Add(_filtreStatut);
            var lblR = Ui.FieldLabel("Recherche (N° TE, élève, débiteur)"); lblR.Location = new Point(416, 8); filtres.Controls.Add(lblR);
            _recherche.Location = new Point(416, 28); _recherche.Size = new Size(360, 26);
            _recherche.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            filtres.Controls.Add(_recherche);

            // This runs before the SelectedIndexChanged handlers are attached, so setting the
            // default establishment here does not trigger a load; the single initial load happens
            // at the end of the constructor.
            ChargerFiltreEtablissements();

            _grille.Dock = DockStyle.Fill;
            _grille.Columns.Add(NewCol("Reference", "N° TE", 100));
            _grille.Columns.Add(NewCol("Date", "Date", 90));
            _grille.Columns.Add(NewCol("Eleve", "Élève", 160));
            _grille.Columns.Add(NewCol("Debiteurs", "Débiteur(s) solidaire(s)", 220));
            _grille.Columns.Add(NewCol("Total", "Total", 100, droite: true));
            _grille.Columns.Add(NewCol("Encaisse", "Encaissé", 100, droite: true));
            _grille.Columns.Add(NewCol("Reste", "Reste", 100, droite: true));
            _grille.Columns.Add(NewCol("Statut", "Statut", 90));
            _grille.CellDoubleClick += (_, _) => OuvrirSelection();

            // WinForms docks controls in reverse order of addition, so titreBar, added last, goes
            // at the very top, followed by toolbar and then filtres. The grid, added first, fills
            // whatever space is left.
            Controls.Add(_grille);
            Controls.Add(filtres);
            Controls.Add(toolbar);
            Controls.Add(titreBar);

            _filtreEtab.SelectedIndexChanged += (_, _) => Charger();
            _filtreStatut.SelectedIndexChanged += (_, _) => Charger();
            // Search text does not reload from the service; it only redisplays the rows already in
            // _toutes.
            _recherche.TextChanged += (_, _) => Afficher();
            Charger();
        }

        // Combo Établissement : « Tous » + établissements.
        private void ChargerFiltreEtablissements()
        {
            _filtreEtab.Items.Clear();
            _filtreEtab.Items.Add("Tous les établissements");
            foreach (var e in EtablissementService.Lister(false))
                _filtreEtab.Items.Add(new ComboItem { Id = e.Id, Texte = e.Intitule });
            _filtreEtab.SelectedIndex = 0;
            // If an active establishment is set, the combo preselects it; the loop starts at 1 to
            // skip the "Tous" string entry. If the Id is not in the list, the selection stays on
            // "Tous les établissements".
            if (AppSession.EtablissementActifId is { } eid)       // défaut = actif global
                for (int i = 1; i < _filtreEtab.Items.Count; i++)
                    if (_filtreEtab.Items[i] is ComboItem it && it.Id == eid) { _filtreEtab.SelectedIndex = i; break; }
        }

        private void Charger()
        {
            // Index 0 holds a plain string rather than a ComboItem, so the pattern fails and a
            // null etabId is passed, meaning all establishments.
            long? etabId = _filtreEtab.SelectedItem is ComboItem it ? it.Id : null;
            string? statut = _filtreStatut.SelectedIndex <= 0 ? null : (string)_filtreStatut.SelectedItem!;
            _toutes = TitreService.ListerLignes(etabId, statut);
            Afficher();
        }

        private void Afficher()
        {
            // An empty or whitespace-only query gives a length of 0, so every row in _toutes is
            // shown.
            var q = _recherche.Text.Trim().ToLowerInvariant();
            _grille.Rows.Clear();
            foreach (var l in _toutes)
            {
                // The fields are joined with spaces and lowercased before matching, so a query of
                // "dupont jean" matches a row with EleveNom "Dupont" and ElevePrenom "Jean". A
                // null Debiteurs value becomes an empty string here.
                if (q.Length > 0 && !($"{l.Reference} {l.EleveNom} {l.ElevePrenom} {l.Debiteurs}").ToLowerInvariant().Contains(q))
                    continue;
                // Rows.Add returns the index of the new row, which is then used to set that row's
                // Tag.
                int i = _grille.Rows.Add(
                    l.Reference,
                    FormatDate(l.DateCreation),
                    $"{l.EleveNom} {l.ElevePrenom}".Trim(),
                    l.Debiteurs ?? "",
                    Montant.Formater(l.Total),
                    Montant.Formater(l.Encaisse),
                    Montant.Formater(l.Reste),
                    l.Statut);
                // The title's Id is stored on the row so that opening a record does not depend on
                // the displayed text.
                _grille.Rows[i].Tag = l.Id;
            }
        }

        private void OuvrirSelection()
        {
            // Nothing happens when there is no current row or its Tag is not a long.
            if (_grille.CurrentRow?.Tag is long id) _parent.OuvrirFicheTitre(id);
        }

        private static DataGridViewColumn NewCol(string name, string header, int width, bool droite = false)
        {
            // The width argument is used as FillWeight, which is a relative share of the grid's
            // width rather than a size in pixels.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = width };
            if (droite)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // The 8-pixel right padding keeps right-aligned amounts from touching the cell
                // border.
                c.DefaultCellStyle.Padding = new Padding(0, 0, 8, 0);
            }
            return c;
        }

        /// <summary>
        /// The string is parsed with the current culture; if parsing fails, the text is shown
        /// unchanged rather than blank.
        /// </summary>
        private static string FormatDate(string s) =>
            DateTime.TryParse(s, out var d) ? d.ToString("dd/MM/yyyy") : s;

        private sealed class ComboItem
        {
            public long Id;
            public string Texte = "";
            /// <summary>
            /// The combo box shows each item through ToString, so the establishment's name is
            /// displayed while its Id stays available for filtering.
            /// </summary>
            public override string ToString() => Texte;
        }
    }
}

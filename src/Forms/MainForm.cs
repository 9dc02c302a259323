/*
 * Builds the main window from four docked areas: a header with the active establishment and the
 * session mode, a left navigation bar, a bottom status bar with the version and signed-in user,
 * and a central panel that hosts one view at a time. Construction first picks a default
 * establishment, so the header banner built afterwards has something to show, then selects the
 * first navigation entry. Navigation clicks go through SelectNav, which swaps the central view
 * through ShowControl or, for the creation entry, opens a modal dialog. The creation and
 * record-opening methods are public, and two views receive this form.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using ScolarTE.Services;

namespace ScolarTE.Forms;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Stays null until BuildHeader runs, which is why RafraichirBandeauEtab checks it first.
    /// </summary>
    private Label? _bandeauEtab;
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>
    /// Holds the buttons in menu order, so position i matches the index handled by SelectNav.
    /// </summary>
    private readonly List<Button> _navButtons = new();

    public MainForm()
    {
        Text = "ScolarTE";
        var icon = Ui.AppIcon;
        if (icon != null) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1040, 680);
        MinimumSize = new Size(920, 600);
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;

        // Must run before BuildHeader, whose banner reads the active establishment id.
        SelectionnerEtablissementParDefaut();

        var nav = BuildNav();
        var header = BuildHeader();
        var status = BuildStatusBar();

        Controls.Add(_content);
        Controls.Add(nav);          // le Fill passe en premier → c'est lui qui remplit le reste, rien ne se chevauche
        Controls.Add(status);
        // Controls added later dock first: the header and then the status bar span the full width,
        // and the sidebar fits between them.
        Controls.Add(header);

        // Index 0 shows the dashboard and highlights its button.
        SelectNav(0);
    }

    private static void SelectionnerEtablissementParDefaut()
    {
        // An establishment already chosen in the session is kept; otherwise the first one returned
        // by Lister(true) becomes active, and with an empty list the id stays null.
        if (AppSession.EtablissementActifId != null) return;
        var etabs = EtablissementService.Lister(true);
        if (etabs.Count > 0) AppSession.EtablissementActifId = etabs[0].Id;
    }

    private Panel BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        header.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Border);
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        var logo = new PictureBox
        {
            Size = new Size(26, 26),
            Location = new Point(14, 11),
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Color.Transparent
        };
        var icon = Ui.AppIcon;
        if (icon != null)
        {
            // The icon is converted to a 32-pixel version and then to a bitmap; only the
            // intermediate icon is disposed, the bitmap stays with the picture box.
            using var ico32 = new Icon(icon, new Size(32, 32));
            logo.Image = ico32.ToBitmap();
        }

        var title = new Label
        {
            Text = "ScolarTE",
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(50, 14),
            AutoSize = true
        };

        _bandeauEtab = new Label
        {
            Location = new Point(140, 16),
            AutoSize = true,
            ForeColor = Color.FromArgb(74, 78, 84),
            Font = new Font("Segoe UI", 9F)
        };
        RafraichirBandeauEtab();

        var pill = new Label
        {
            Dock = DockStyle.Right,
            Width = 340,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Padding = new Padding(0, 0, 16, 0)
        };
        // The pill reflects the session mode at construction only; in read-only mode it names the
        // lock holder, or a generic phrase when there is no lock or no name.
        if (AppSession.EstRedacteur) { pill.Text = "●  Mode rédacteur"; pill.ForeColor = Ui.Vert; }
        else
        {
            string holder = AppSession.Lock?.HolderName ?? "un autre poste";
            pill.Text = $"●  Lecture seule — utilisé par {holder}";
            pill.ForeColor = Ui.Ambre;
        }
        header.Controls.Add(pill);
        header.Controls.Add(logo);

        header.Controls.Add(title);
        header.Controls.Add(_bandeauEtab);
        return header;
    }

    /// <summary>Rafraîchit le bandeau « Établissement : … ».</summary>
    public void RafraichirBandeauEtab()
    {
        // Does nothing before BuildHeader has created the label. Otherwise one of three texts
        // appears: no active id, an id for which Charger returns null, or the establishment's
        // name.
        if (_bandeauEtab == null) return;
        long? id = AppSession.EtablissementActifId;
        if (id == null) { _bandeauEtab.Text = "Aucun établissement configuré"; return; }
        var e = EtablissementService.Charger(id.Value);
        _bandeauEtab.Text = e == null ? "Établissement introuvable" : $"Établissement : {e.Intitule}";
    }

    private Panel BuildNav()
    {
        var nav = new Panel { Dock = DockStyle.Left, Width = 212, BackColor = Ui.SidebarBg };
        nav.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Border);
            e.Graphics.DrawLine(pen, nav.Width - 1, 0, nav.Width - 1, nav.Height);
        };

        // Each item's position is the index passed to SelectNav, so reordering this array requires
        // the same change in the switch there.
        var items = new[] { "Tableau de bord", "Titres exécutoires", "Nouveau TE", "Import Op@le", "Rapports", "Réglages", "Aide" };
        for (int i = items.Length - 1; i >= 0; i--) // Dock=Top empile de bas en haut : on inverse
        {
            // index copies i so each click handler keeps its own value; the for loop variable
            // itself is shared by all closures.
            int index = i;
            var btn = new Button
            {
                Text = "    " + items[i],
                Dock = DockStyle.Top,
                Height = 44,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Ui.SidebarBg,
                ForeColor = Ui.Texte,
                Font = new Font("Segoe UI", 9.5F),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(234, 235, 238);
            btn.Click += (_, _) => SelectNav(index);
            // Inserting at 0 while walking backwards leaves _navButtons in display order, matching
            // the items array.
            _navButtons.Insert(0, btn);
            nav.Controls.Add(btn);
        }

        // Marge haute de la barre latérale
        var navSpacer = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Ui.SidebarBg };
        // Added after the buttons, so it docks first and sits at the very top above them.
        nav.Controls.Add(navSpacer);

        return nav;
    }

    private Panel BuildStatusBar()
    {
        var status = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Ui.SidebarBg };
        status.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Border);
            e.Graphics.DrawLine(pen, 0, 0, status.Width, 0);
        };
        status.Controls.Add(new Label
        {
            Text = $"ScolarTE  ·  version {AppSession.Version}",
            Dock = DockStyle.Left,
            AutoSize = true,
            ForeColor = Ui.Muted,
            Padding = new Padding(14, 6, 0, 0)
        });
        // With no signed-in user the name is empty and the role reads as user, since isAdmin falls
        // back to false.
        string nomUser = AppSession.CurrentUser?.NomAffiche ?? "";
        bool isAdmin = AppSession.CurrentUser?.EstAdministrateur ?? false;
        status.Controls.Add(new Label
        {
            Text = "Connecté : " + nomUser + (isAdmin ? "  (administrateur)" : "  (utilisateur)"),
            Dock = DockStyle.Right,
            AutoSize = true,
            ForeColor = Ui.Muted,
            Padding = new Padding(0, 6, 14, 0)
        });
        return status;
    }

    /// <summary>
    /// Highlights the chosen button, then rebuilds the view for that index, so every selection
    /// creates a fresh view. Index 2 opens a modal dialog instead and leaves the previous view in
    /// place, with its highlight.
    /// </summary>
    private void SelectNav(int index)
    {
        for (int i = 0; index != 2 && i < _navButtons.Count; i++)
        {
            bool actif = i == index;
            _navButtons[i].BackColor = actif ? Ui.Selection : Ui.SidebarBg;
            _navButtons[i].ForeColor = actif ? Ui.Accent : Ui.Texte;
            // Chaque bouton a sa propre police : l'ancienne est libérée une fois remplacée.
            var ancienne = _navButtons[i].Font;
            // For example, after index 4 is chosen, button 4 gets the accent colour in bold and
            // every other button returns to sidebar colours and regular weight.
            _navButtons[i].Font = new Font("Segoe UI", 9.5F, actif ? FontStyle.Bold : FontStyle.Regular);
            ancienne.Dispose();
        }

        switch (index)
        {
            case 0: ShowControl(new TableauDeBordView()); break;
            case 1: ShowControl(new TitreListView(this)); break;
            case 2: NouveauTE(); break;
            case 3: ShowControl(new ImportView()); break;
            case 4: ShowControl(new RapportsView()); break;
            case 5: ShowControl(new ReglagesView(this)); break;
            case 6: ShowControl(new AideView()); break;
        }
    }

    /// <summary>
    /// Opens creation only when an establishment is active. If the dialog returns OK with a created
    /// id, the new title's record is opened.
    /// </summary>
    public void NouveauTE()
    {
        if (!EtabConfigure()) return;
        using var form = new TitreCreationForm();
        // IdCree is checked only after an OK result; an OK without an id opens nothing.
        if (form.ShowDialog(this) == DialogResult.OK && form.IdCree is { } id)
            OuvrirFicheTitre(id);
    }

    /// <summary>
    /// Same guard and follow-up as NouveauTE; only the dialog shown differs.
    /// </summary>
    public void NouveauTEManuel()
    {
        if (!EtabConfigure()) return;
        using var form = new TitreManuelForm();
        if (form.ShowDialog(this) == DialogResult.OK && form.IdCree is { } id)
            OuvrirFicheTitre(id);
    }

    private bool EtabConfigure()
    {
        // True when an establishment is active; otherwise points the user to the settings and
        // returns false, so callers stop.
        if (AppSession.EtablissementActifId != null) return true;
        MessageBox.Show("Aucun établissement n'est encore configuré.\nOuvrez les Réglages et créez votre premier établissement.",
            "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>Ouvre la fiche complète d'un TE puis revient à la liste.</summary>
    public void OuvrirFicheTitre(long id)
    {
        using var form = new FicheTitreForm(id);
        form.ShowDialog(this);
        // Reselecting index 1 rebuilds the list view after the record dialog closes, whichever
        // view was active before.
        SelectNav(1);
    }

    private void ShowControl(Control vue)
    {
        // Children are copied to an array first because disposing a control removes it from
        // Controls, which would change the collection during the loop.
        var olds = _content.Controls.Cast<Control>().ToArray();
        _content.Controls.Clear();
        foreach (var o in olds) o.Dispose();
        vue.Dock = DockStyle.Fill;
        _content.Controls.Add(vue);
    }
}

/*
 * Builds a snapshot dashboard of issued titres from one call to TitreService.ListerLignes made in
 * the constructor. The sums of Total and Encaisse give the remaining amount and the recovery rate,
 * which feed a row of five indicator cards. The same list fills a grid of at most fifty lines.
 * Nothing here reloads the data, so the figures stay as they were when the view was created.
 */
using ScolarTE.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ScolarTE.Forms;

/// <summary>Onglet Tableau de bord : indicateurs et dernières émissions.</summary>
internal sealed class TableauDeBordView : UserControl
{
    public TableauDeBordView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(251, 251, 252);
        Padding = new Padding(24, 20, 24, 20);

        var lignes = TitreService.ListerLignes();
        decimal total = lignes.Sum(l => l.Total);
        decimal encaisse = lignes.Sum(l => l.Encaisse);
        // The remaining amount comes from the summed totals, not from adding up each line's Reste
        // as the grid shows it.
        decimal reste = total - encaisse;
        // A total of zero or less gives a rate of 0 instead of dividing by zero. With 1200 billed
        // and 300 recovered, 300 * 100 / 1200 = 25. Math.Round on a decimal rounds midpoints to
        // even, so 12.5 % shows as 12.
        int taux = total <= 0 ? 0 : (int)Math.Round(encaisse * 100m / total);

        // Docked controls added later are laid out first, hence the reverse order. The header,
        // added last, sits at the top, and the grid panel, added first, fills the remaining space.
        Controls.Add(BuildGrillePanel(lignes));
        Controls.Add(BuildSousTitreGrille());
        Controls.Add(BuildKpis(lignes.Count, total, encaisse, reste, taux));
        // The header counts every line returned, while the grid below shows at most fifty of them.
        Controls.Add(BuildEntete(lignes.Count));
    }

    private static Panel BuildEntete(int nb)
    {
        var head = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(251, 251, 252) };
        var titre = Ui.TitleLabel("Tableau de bord");
        titre.Location = new Point(0, 0);
        var sous = new Label
        {
            Text = $"{nb} titre(s) exécutoire(s) émis · {DateTime.Now:dd MMMM yyyy}",
            ForeColor = Ui.Muted,
            Location = new Point(0, 32),
            AutoSize = true,
        };
        head.Controls.Add(titre);
        head.Controls.Add(sous);
        return head;
    }

    private static TableLayoutPanel BuildKpis(int nbTE, decimal total, decimal encaisse, decimal reste, int taux)
    {
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 96,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Color.FromArgb(251, 251, 252),
            Padding = new Padding(0, 6, 0, 6),
        };
        // Five equal 20 % columns, one per card; the column index passed to Controls.Add fixes
        // each card's position.
        for (int i = 0; i < 5; i++)
        {
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        }

        t.Controls.Add(BuildKpiCard("TE émis", nbTE.ToString(), Ui.Accent), 0, 0);
        t.Controls.Add(BuildKpiCard("Montant total", Montant.Formater(total), Color.FromArgb(91, 107, 127)), 1, 0);
        t.Controls.Add(BuildKpiCard("Recouvré", Montant.Formater(encaisse), Ui.Vert), 2, 0);
        t.Controls.Add(BuildKpiCard("Reste à recouvrer", Montant.Formater(reste), Ui.Ambre), 3, 0);
        t.Controls.Add(BuildKpiCard("Taux", taux.ToString() + " %", Ui.Accent), 4, 0);
        return t;
    }

    private static Panel BuildKpiCard(string libelle, string valeur, Color accent)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Margin = new Padding(0, 0, 12, 0),
            Padding = new Padding(14, 12, 14, 12),
        };
        // Each repaint draws a 3-pixel accent strip across the top and a one-pixel border. The
        // brush and pen are disposed after each paint, and the minus one keeps the border's right
        // and bottom edges inside the panel.
        card.Paint += (_, e) =>
        {
            using var brush = new SolidBrush(accent);
            e.Graphics.FillRectangle(brush, 0, 0, card.Width, 3);
            using var pen = new Pen(Ui.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        var val = new Label
        {
            Text = valeur,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = accent,
            AutoSize = true,
            Location = new Point(2, 4),
        };
        var lib = new Label
        {
            Text = libelle,
            ForeColor = Ui.Muted,
            Location = new Point(2, 38),
            AutoSize = true,
            Font = new Font("Segoe UI", 8.5F),
        };
        card.Controls.Add(val);
        card.Controls.Add(lib);
        return card;
    }

    private static Panel BuildSousTitreGrille()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.FromArgb(251, 251, 252) };
        p.Controls.Add(new Label
        {
            Text = "Derniers titres exécutoires",
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            ForeColor = Ui.Texte,
            Location = new Point(0, 10),
            AutoSize = true,
        });
        return p;
    }

    private static Panel BuildGrillePanel(List<TitreLigne> lignes)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        var grille = Ui.Grid();
        grille.Columns.Add(NewCol("Reference", "N° TE", 90));
        grille.Columns.Add(NewCol("Date", "Date", 80));
        grille.Columns.Add(NewCol("Eleve", "Élève", 160));
        grille.Columns.Add(NewCol("Debiteurs", "Débiteur(s) solidaire(s)", 200));
        grille.Columns.Add(NewCol("Total", "Total", 90, droite: true));
        grille.Columns.Add(NewCol("Encaisse", "Encaissé", 90, droite: true));
        grille.Columns.Add(NewCol("Reste", "Reste", 90, droite: true));
        grille.Columns.Add(NewCol("Statut", "Statut", 80));
        // Only the first 50 lines are listed, in the order ListerLignes returns them.
        foreach (var l in lignes.Take(50))
        {
            grille.Rows.Add(
                l.Reference,
                FormatDate(l.DateCreation),
                (l.EleveNom + " " + l.ElevePrenom).Trim(),
                l.Debiteurs ?? "",
                Montant.Formater(l.Total),
                Montant.Formater(l.Encaisse),
                Montant.Formater(l.Reste),
                l.Statut);
        }
        panel.Controls.Add(grille);
        return panel;
    }

    /// <summary>
    /// The width argument becomes a FillWeight, a relative share of the grid width rather than
    /// pixels. Amount columns are right-aligned with 8 pixels of right padding.
    /// </summary>
    private static DataGridViewColumn NewCol(string name, string header, int width, bool droite = false)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            FillWeight = width,
        };
        if (droite)
        {
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            c.DefaultCellStyle.Padding = new Padding(0, 0, 8, 0);
        }
        return c;
    }

    /// <summary>
    /// Parses with the current culture and shows text that does not parse unchanged instead of
    /// throwing. The slash in the format is replaced by the culture's date separator.
    /// </summary>
    private static string FormatDate(string s)
        => DateTime.TryParse(s, out var d) ? d.ToString("dd/MM/yyyy") : s;
}

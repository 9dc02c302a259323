/*
 * Shows one enforceable title in a dialog: a header with its reference, pupil, status and actions,
 * then the joint debtors, the grid of included claims, the grid of payments and four summary
 * cards. The constructor stores the title id and calls Charger. Charger disposes whatever controls
 * exist, reloads the title through TitreService and rebuilds every panel. Charger runs again after
 * a payment dialog closes with OK, so the screen shows the stored state after each entry. Each
 * Build method returns a docked panel that keeps its own children in place through its own Resize
 * handlers; the panels share no state.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>
/// Fiche de suivi d'un titre : débiteurs, créances, encaissements.
/// </summary>
internal sealed class FicheTitreForm : Form
{
    /// <summary>
    /// Kept so that Charger can reload the same title from storage each time the form is rebuilt.
    /// </summary>
    private readonly long _idTitre;

    public FicheTitreForm(long idTitre)
    {
        _idTitre = idTitre;
        Text = "ScolarTE — Fiche titre exécutoire";
        if (Ui.AppIcon is { } ic) Icon = ic;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 720);
        MinimumSize = new Size(900, 600);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        Padding = new Padding(24, 20, 24, 20);
        // Builds the content once on opening; the same call rebuilds it later after a payment is
        // saved.
        Charger();
    }

    private void Charger()
    {
        // Controls.Clear only detaches the controls, so they are copied first and disposed
        // afterwards; without this each rebuild would leave the previous panels, grids and fonts
        // undisposed.
        var anciens = Controls.Cast<Control>().ToArray();
        Controls.Clear();
        foreach (var c in anciens) c.Dispose();

        // When the title cannot be found, the form shows a single label and none of the panels or
        // buttons.
        var t = TitreService.Charger(_idTitre);
        if (t is null)
        {
            Controls.Add(new Label
            {
                Text = "Titre introuvable.",
                Location = new Point(0, 0),
                AutoSize = true
            });
            return;
        }

        // DockStyle.Fill doit être ajouté EN PREMIER pour occuper le reste de la zone.
        Controls.Add(BuildEncaissements(t));
        // WinForms docks the last added control first, so the Top panels are added in reverse of
        // their on-screen order: Header comes last and lands at the very top, with Debiteurs and
        // then Creances stacking below it; Recap takes the bottom edge.
        Controls.Add(BuildRecap(t));
        Controls.Add(BuildCreances(t));
        Controls.Add(BuildDebiteurs(t));
        Controls.Add(BuildHeader(t));
    }

    private Panel BuildHeader(Titre t)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.White };

        var lblRef = new Label
        {
            Text = t.Reference + "  ·  " + t.EleveNomComplet,
            Font = new Font("Segoe UI", 17f, FontStyle.Bold),
            ForeColor = Ui.Accent,
            Location = new Point(0, 0),
            AutoSize = true
        };
        p.Controls.Add(lblRef);

        // An empty exercise or imputation is shown as a dash, and the creation date goes through
        // FormatDate.
        var lblSub = new Label
        {
            Text = "Émis le " + FormatDate(t.DateCreation) + " — " + t.EtabIntitule + "\n" +
                   "Exercice " + (t.ExerciceOrigine.Length > 0 ? t.ExerciceOrigine : "—") +
                   " · Imputation " + (t.Imputation.Length > 0 ? t.Imputation : "—"),
            ForeColor = Ui.Muted,
            Location = new Point(0, 32),
            AutoSize = false,
            Size = new Size(560, 40)
        };
        p.Controls.Add(lblSub);

        // The status colour follows the status: Emis uses the accent colour, Partiel amber, Solde
        // green, and any other status, such as Archive, uses the muted colour.
        var lblStatut = new Label
        {
            Text = "●  " + t.Statut,
            ForeColor = t.Statut switch { Statut.Emis => Ui.Accent, Statut.Partiel => Ui.Ambre, Statut.Solde => Ui.Vert, _ => Ui.Muted },
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // The panel is not docked yet, so its width here is only its default; this first position
        // is provisional until the Resize handler below runs with the real width.
        lblStatut.Location = new Point(p.Width - 24 - 100, 4);
        p.Controls.Add(lblStatut);
        // Keeps the status 8 px from the right edge, using the label's autosized width.
        p.Resize += (_, _) => lblStatut.Left = p.Width - lblStatut.Width - 8;

        // Boutons à droite, juste sous la ligne du statut.
        var btnPdf = Ui.SecondaryButton("Ouvrir le PDF");
        btnPdf.Size = new Size(140, 32);
        btnPdf.Click += (_, _) => OuvrirPdf(t);

        var btnEnc = Ui.PrimaryButton("+ Encaissement");
        btnEnc.Size = new Size(150, 32);
        // A payment can be entered only on a station with write access and on a non-archived
        // title. SaisirEncaissement checks write access again when it is called.
        btnEnc.Enabled = AppSession.EstRedacteur && t.Statut != Statut.Archive;
        btnEnc.Click += (_, _) => SaisirEncaissement(t);

        p.Controls.Add(btnPdf);
        p.Controls.Add(btnEnc);
        // Places the buttons from right to left, 8 px apart, at y 38 below the status; with a
        // panel width of 932, btnEnc goes to x 774 (932 − 150 − 8) and btnPdf to x 626 (774 − 140
        // − 8).
        void PlacerBoutons()
        {
            int x = p.Width - btnEnc.Width - 8;
            btnEnc.Location = new Point(x, 38);
            x -= btnPdf.Width + 8;
            btnPdf.Location = new Point(x, 38);
        }
        // Called once for the first layout and again on every resize of the header.
        PlacerBoutons();
        p.Resize += (_, _) => PlacerBoutons();

        return p;
    }

    private static Panel BuildDebiteurs(Titre t)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.White };

        var h = new Label
        {
            Text = "Débiteurs solidaires",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(0, 0),
            AutoSize = true
        };
        p.Controls.Add(h);

        // All debtor names are joined on one line; a title with no debtor shows a dash.
        var noms = string.Join("  ·  ", t.Debiteurs.Select(d => d.NomComplet));
        var lbl = new Label
        {
            Text = noms.Length > 0 ? noms : "—",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Location = new Point(0, 20),
            AutoSize = true
        };
        p.Controls.Add(lbl);

        // Only the first debtor's address is shown. Blank address parts are dropped, and the
        // postal code and town are trimmed together, so a missing one leaves no stray space and a
        // missing pair drops out entirely.
        var premier = t.Debiteurs.FirstOrDefault();
        if (premier is not null)
        {
            var adr = string.Join("  ·  ", new[]
            {
                premier.Adresse1, premier.Adresse2, premier.Adresse3,
                (premier.CodePostal + " " + premier.Ville).Trim()
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            p.Controls.Add(new Label
            {
                Text = adr,
                ForeColor = Ui.Muted,
                Location = new Point(0, 44),
                AutoSize = true
            });
        }

        return p;
    }

    private static Panel BuildCreances(Titre t)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 180, BackColor = Color.White };
        p.Controls.Add(new Label
        {
            Text = "Créances incluses dans le titre",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(0, 0),
            AutoSize = true
        });

        // The width taken from p here is the undocked default; the Resize handler below keeps the
        // container as wide as the panel once docking sets its size.
        var conteneur = new Panel
        {
            Location = new Point(0, 22),
            Size = new Size(p.Width, 148),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BorderStyle = BorderStyle.FixedSingle
        };
        p.Controls.Add(conteneur);
        p.Resize += (_, _) => conteneur.Width = p.Width;

        var grille = Ui.Grid();
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Objet", HeaderText = "Objet", FillWeight = 200 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "N° créance", FillWeight = 110 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 100 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Compte", HeaderText = "Imputation", FillWeight = 100 });
        // Amounts are right-aligned with 8 px of right padding so the figures do not touch the
        // border.
        grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Mt",
            HeaderText = "Montant",
            FillWeight = 100,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0) }
        });

        // One row per claim, with the date normalised by FormatDate and the amount formatted by
        // Montant.Formater.
        foreach (var c in t.Creances)
            grille.Rows.Add(c.Objet, c.Reference, FormatDate(c.DateCreance), c.Compte, Montant.Formater(c.Montant));

        conteneur.Controls.Add(grille);
        return p;
    }

    private static Panel BuildEncaissements(Titre t)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        p.Controls.Add(new Label
        {
            Text = "Encaissements",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(0, 0),
            AutoSize = true
        });

        // The height here comes from the panel's default size; the Resize handler sets the real
        // height once the panel fills the remaining space.
        var conteneur = new Panel
        {
            Location = new Point(0, 22),
            Size = new Size(p.Width, p.Height - 22),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BorderStyle = BorderStyle.FixedSingle
        };
        p.Controls.Add(conteneur);
        p.Resize += (_, _) =>
        {
            conteneur.Width = p.Width;
            // Clamped at zero so that a panel shorter than the 22 px heading never produces a
            // negative height.
            conteneur.Height = Math.Max(0, p.Height - 22);
        };

        var grille = Ui.Grid();
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 100 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Moyen", HeaderText = "Moyen", FillWeight = 100 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 200 });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saisi", HeaderText = "Saisi par", FillWeight = 140 });
        grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Mt",
            HeaderText = "Montant",
            FillWeight = 100,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0) }
        });

        foreach (var e in t.Encaissements)
            grille.Rows.Add(
                FormatDate(e.DatePaiement), e.Moyen, e.Reference, e.SaisiPar, Montant.Formater(e.Montant));

        conteneur.Controls.Add(grille);
        return p;
    }

    private static Panel BuildRecap(Titre t)
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.White };

        Carte(p, "Total dû", Montant.Formater(t.Total), Color.FromArgb(45, 48, 54), 0);
        Carte(p, "Encaissé", Montant.Formater(t.Encaisse), Ui.Vert, 1);
        Carte(p, "Reste à recouvrer", Montant.Formater(t.Reste), Ui.Ambre, 2);
        // The rate is printed with the default ToString of its type and followed by a percent
        // sign.
        Carte(p, "Taux de recouvrement", t.TauxRecouvrement.ToString() + " %", Ui.Accent, 3);

        return p;
    }

    /// <summary>Construit une carte occupant un quart de la largeur du panneau.</summary>
    private static void Carte(Panel parent, string libelle, string valeur, Color couleur, int index)
    {
        var c = new Panel
        {
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        // La position est recalculée quand le panneau est redimensionné
        void Replacer()
        {
            const int gap = 12;
            // Splits the width into four cards with three 12 px gaps; with a parent width of 932,
            // w = (932 − 36) / 4 = 224, so the card with index 2 starts at x 472 (2 × 236).
            int w = (parent.Width - 3 * gap) / 4;
            c.SetBounds(index * (w + gap), 12, w, 78);
        }

        var lblL = new Label
        {
            Text = libelle,
            ForeColor = Ui.Muted,
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = true,
            Location = new Point(12, 10)
        };
        var lblV = new Label
        {
            Text = valeur,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = couleur,
            AutoSize = true,
            Location = new Point(12, 32)
        };

        c.Controls.Add(lblL);
        c.Controls.Add(lblV);
        parent.Controls.Add(c);

        // Placed once now and again on every resize of the recap panel, using the index given by
        // BuildRecap.
        Replacer();
        parent.Resize += (_, _) => Replacer();
    }

    private void OuvrirPdf(Titre t)
    {
        // The PDF is generated only when no file named after the reference exists yet. An existing
        // file is reopened as it is, even if the title has changed since.
        var dossier = Path.Combine(AppSession.AppFolder, "PDF");
        // The PDF sits in a PDF folder under the application folder, named after the title
        // reference; CreateDirectory has no effect when that folder already exists.
        var cible = Path.Combine(dossier, t.Reference + ".pdf");
        try
        {
            if (!File.Exists(cible))
            {
                Directory.CreateDirectory(dossier);
                TitrePdf.Generer(t, cible);
            }
            // Ui.OuvrirFichier hands the file to the default PDF viewer (UseShellExecute on Windows,
            // xdg-open elsewhere).
            Ui.OuvrirFichier(cible);
        }
        catch (Exception ex)
        {
            // Any failure, whether in generating or in opening the file, is reported in a message
            // box and leaves the form as it is.
            MessageBox.Show("Impossible d'ouvrir le PDF :\n" + ex.Message, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SaisirEncaissement(Titre t)
    {
        // Checked again here even though the button is already disabled on a read-only station.
        if (!AppSession.EstRedacteur)
        {
            MessageBox.Show("Ce poste est en lecture seule.", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The dialog is disposed when the method ends; only an OK result triggers Charger, which
        // rebuilds the whole form, including this header.
        using var f = new EncaissementForm(t);
        if (f.ShowDialog(this) == DialogResult.OK)
            Charger();
    }

    private static string FormatDate(string s)
    {
        // Parses with the current culture and reformats as day/month/year; any string that does
        // not parse, including an empty one, is returned unchanged.
        if (DateTime.TryParse(s, out var d)) return d.ToString("dd/MM/yyyy");
        return s;
    }
}

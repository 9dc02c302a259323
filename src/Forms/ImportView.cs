/*
 * Loads four spreadsheet or CSV exports into the directory. AjouterFichier gives each file a
 * labelled path box with a browse button in 64-pixel rows. The import button passes the four
 * trimmed paths to ImportService.ImporterTout and reports the counts it returns. The empty button
 * calls ImportService.ViderImports after a confirmation. Both actions first require
 * AppSession.EstRedacteur, and both refresh the summary label through
 * ImportService.CompterAnnuaire, which also fills that label once when the view is built.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>Ecran d'import des quatre fichiers Op@le (YGTIA6, YGTID2, YELRECB, YGPIE1).</summary>
internal sealed class ImportView : UserControl
{
    private readonly TextBox _ygtia6 = Ui.Input();
    private readonly TextBox _ygtid2 = Ui.Input();
    private readonly TextBox _yelrecb = Ui.Input();
    private readonly TextBox _ygpie1 = Ui.Input();
    /// <summary>
    /// The location given here is replaced in the constructor once the file rows have been laid
    /// out.
    /// </summary>
    private readonly Label _stats = new() { Location = new Point(0, 360), AutoSize = true, ForeColor = Ui.Muted };

    public ImportView()
    {
        BackColor = Color.FromArgb(251, 251, 252);
        Padding = new Padding(24, 20, 24, 20);

        var titre = Ui.TitleLabel("Import des fichiers Op@le");
        titre.Location = new Point(0, 0);
        Controls.Add(titre);

        var info = new Label
        {
            Text = "Les quatre fichiers issus d'Op@le sont joints par l'identifiant tiers (10 chiffres). " +
                   "Tout l'annuaire est remplacé en une seule transaction.",
            ForeColor = Ui.Muted,
            Location = new Point(0, 32),
            Size = new Size(900, 36)
        };
        Controls.Add(info);

        // The rows start at y 86 and each one takes 64 px, so after four rows y is 342: the
        // buttons go at 354 and the statistics at 410.
        int y = 86;
        y = AjouterFichier("YGTIA6", "Annuaire des tiers — élèves et responsables", _ygtia6, y);
        y = AjouterFichier("YGTID2", "Coordonnées bancaires par tiers (IBAN/BIC)", _ygtid2, y);
        y = AjouterFichier("YELRECB", "Liens élève ↔ responsable", _yelrecb, y);
        y = AjouterFichier("YGPIE1", "Pièces / créances — toutes celles à solde débiteur > 0 sont retenues", _ygpie1, y);

        var btnImporter = Ui.PrimaryButton("Lancer l'import");
        btnImporter.Size = new Size(180, 36);
        btnImporter.Location = new Point(0, y + 12);
        btnImporter.Click += (_, _) => Importer();
        Controls.Add(btnImporter);

        var btnVider = Ui.SecondaryButton("Vider l'annuaire");
        btnVider.Size = new Size(180, 36);
        btnVider.Location = new Point(192, y + 12);
        btnVider.Click += (_, _) => Vider();
        Controls.Add(btnVider);

        _stats.Location = new Point(0, y + 68);
        Controls.Add(_stats);

        RafraichirStats();
    }

    private int AjouterFichier(string code, string desc, TextBox box, int y)
    {
        var lbl = new Label
        {
            Text = code,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(0, y),
            AutoSize = true,
            ForeColor = Ui.Texte
        };
        Controls.Add(lbl);

        var lblDesc = new Label
        {
            Text = desc,
            Location = new Point(80, y + 2),
            AutoSize = true,
            ForeColor = Ui.Muted,
            Font = new Font("Segoe UI", 9f)
        };
        Controls.Add(lblDesc);

        // The path box spans 760 px, leaving room for the browse button at x 770 on the same row.
        box.SetBounds(0, y + 24, 760, 26);
        Controls.Add(box);

        var btn = Ui.SecondaryButton("Parcourir…");
        btn.SetBounds(770, y + 22, 110, 30);
        btn.Click += (_, _) => Parcourir(box);
        Controls.Add(btn);

        return y + 64;
    }

    /// <summary>
    /// Cancelling the dialog leaves the box's current text unchanged.
    /// </summary>
    private static void Parcourir(TextBox box)
    {
        using var d = new OpenFileDialog
        {
            Filter = "Tableurs (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|Tous les fichiers (*.*)|*.*",
            Title = "Choisir le fichier"
        };
        if (d.ShowDialog() == DialogResult.OK)
            box.Text = d.FileName;
    }

    private void Importer()
    {
        if (!AppSession.EstRedacteur)
        {
            MessageBox.Show("Ce poste est en lecture seule (un autre poste détient le verrou).", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            // Runs on the UI thread with a wait cursor; any exception is shown as a failure, and
            // the statistics are refreshed only after a successful import.
            var r = ImportService.ImporterTout(_ygtia6.Text.Trim(), _ygtid2.Text.Trim(), _yelrecb.Text.Trim(), _ygpie1.Text.Trim());
            MessageBox.Show(
                $"Import terminé.\n\nTiers : {r.Tiers}\nBancaire : {r.Bancaire}\n" +
                $"Liens : {r.Liens}\nCréances : {r.Creances}",
                "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RafraichirStats();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Échec de l'import :\n\n" + ex.Message, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Restores the cursor whether the import succeeded or threw.
            Cursor = Cursors.Default;
        }
    }

    private void Vider()
    {
        // Emptying needs write access, as import does, then an explicit Yes; every other answer
        // leaves the data untouched.
        if (!AppSession.EstRedacteur)
        {
            MessageBox.Show("Ce poste est en lecture seule (un autre poste détient le verrou).", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show("Vider entièrement l'annuaire ? Les titres exécutoires déjà émis ne sont pas affectés.", "ScolarTE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        ImportService.ViderImports();
        RafraichirStats();
    }

    private void RafraichirStats()
    {
        // Shows the counts currently stored, so the label matches the directory after an import or
        // after emptying.
        var r = ImportService.CompterAnnuaire();
        _stats.Text = $"Annuaire courant : {r.Tiers} tiers · {r.Bancaire} coordonnées bancaires · {r.Liens} liens élève-responsable · {r.Creances} créances impayées.";
    }
}

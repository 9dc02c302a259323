/*
 * Dialog that records a payment on one titre or deletes a payment already recorded. The
 * constructor prefills the inputs and fills the grid once from the Titre passed in, and the grid
 * is never refreshed afterwards. Ajouter and Supprimer each make a single EncaissementService
 * call; on success they set DialogResult.OK and close, and on failure they show the error and
 * leave the dialog open. Fermer and Escape close it with Cancel.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>
/// Saisie d'un encaissement sur un titre, et suppression d'un encaissement saisi par erreur.
/// Se ferme avec OK après chaque modification, pour que la fiche se recharge.
/// </summary>
internal sealed class EncaissementForm : Form
{
    /// <summary>
    /// Display details come from this snapshot; only its Id is passed to the service.
    /// </summary>
    private readonly Titre _titre;
    private readonly TextBox _montant = Ui.Input();
    private readonly ComboBox _moyen = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
    private readonly TextBox _reference = Ui.Input();
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 9.5f) };
    private readonly DataGridView _grille = Ui.Grid();

    public EncaissementForm(Titre titre)
    {
        _titre = titre;
        Text = "ScolarTE — Encaissement";
        if (Ui.AppIcon is { } ic) Icon = ic;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(640, 560);

        var titreLbl = Ui.TitleLabel("Encaissement — " + titre.Reference);
        titreLbl.Location = new Point(24, 18);
        Controls.Add(titreLbl);
        Controls.Add(new Label
        {
            Text = titre.EleveNomComplet + "  ·  Reste à recouvrer : " + Montant.Formater(titre.Reste),
            ForeColor = Ui.Muted,
            Location = new Point(24, 52),
            AutoSize = true,
        });

        // Le montant proposé est le reste dû, quand il en reste un.
        Ui.Champ(this, "Montant (€) *", _montant, 24, 84, 180);
        // N2 in fr-FR turns 1234.5 into "1 234,50", which Montant.DepuisTexte reads back by
        // removing spaces and turning the comma into a point. The field is left blank when nothing
        // remains due (Reste zero or negative).
        _montant.Text = titre.Reste > 0 ? titre.Reste.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) : "";
        Ui.Champ(this, "Moyen de paiement", _moyen, 220, 84, 180);
        // Les trois moyens de règlement imprimés sur le titre.
        _moyen.Items.AddRange(new object[] { "Chèque", "Virement", "Espèces" });
        // Selecting index 0 means SelectedItem is never null, which Ajouter relies on when it
        // casts it with !.
        _moyen.SelectedIndex = 0;
        Ui.Champ(this, "Date de paiement", _date, 416, 84, 200);
        _date.Value = DateTime.Today;
        Ui.Champ(this, "Référence (n° de chèque, de virement…)", _reference, 24, 140, 592);

        var ajouter = Ui.PrimaryButton("Enregistrer l'encaissement");
        ajouter.SetBounds(24, 200, 230, 34);
        ajouter.Click += (_, _) => Ajouter();
        Controls.Add(ajouter);
        // AcceptButton makes Enter save the payment from any field.
        AcceptButton = ajouter;

        var lblListe = new Label
        {
            Text = "Encaissements du titre",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(24, 254),
            AutoSize = true,
        };
        Controls.Add(lblListe);

        var conteneur = new Panel { BorderStyle = BorderStyle.FixedSingle };
        conteneur.SetBounds(24, 276, 592, 214);
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 90 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Moyen", HeaderText = "Moyen", FillWeight = 80 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 140 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saisi", HeaderText = "Saisi par", FillWeight = 110 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Mt",
            HeaderText = "Montant",
            FillWeight = 90,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0) }
        });
        // Rows follow the order of titre.Encaissements.
        foreach (var e in titre.Encaissements)
        {
            int i = _grille.Rows.Add(FormatDate(e.DatePaiement), e.Moyen, e.Reference, e.SaisiPar, Montant.Formater(e.Montant));
            // L'id de l'encaissement est gardé sur la ligne pour la suppression.
            _grille.Rows[i].Tag = e.Id;
        }
        conteneur.Controls.Add(_grille);
        Controls.Add(conteneur);

        var supprimer = Ui.SecondaryButton("Supprimer la sélection");
        supprimer.SetBounds(24, 506, 190, 34);
        // Disabled when the titre has no payments; Supprimer also does nothing when no row is
        // current.
        supprimer.Enabled = titre.Encaissements.Count > 0;
        supprimer.Click += (_, _) => Supprimer();
        Controls.Add(supprimer);

        var fermer = Ui.SecondaryButton("Fermer");
        fermer.SetBounds(516, 506, 100, 34);
        // Cancel tells the caller nothing was changed; CancelButton below lets Escape do the same.
        fermer.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(fermer);
        CancelButton = fermer;
    }

    /// <summary>
    /// Validates the amount, then records the payment with the date as yyyy-MM-dd text and the
    /// current user's display name, or an empty name when no user is signed in.
    /// </summary>
    private void Ajouter()
    {
        decimal montant = Montant.DepuisTexte(_montant.Text);
        // Unreadable text parses to 0, so it is refused here along with zero and negative amounts:
        // "12,50 €" gives 12.50 and is accepted, while "abc" gives 0 and is refused.
        if (montant <= 0m)
        {
            MessageBox.Show("Le montant doit être strictement positif.", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // If the service throws, nothing is closed and the message is shown, so the user can
            // correct the input and try again.
            EncaissementService.Ajouter(_titre.Id, montant, (string)_moyen.SelectedItem!, _reference.Text.Trim(),
                _date.Value.ToString("yyyy-MM-dd"), AppSession.CurrentUser?.NomAffiche ?? "");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Enregistrement impossible :\n" + ex.Message, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Deletes the payment on the current grid row after confirmation, using the id stored in the
    /// row's Tag.
    /// </summary>
    private void Supprimer()
    {
        // Returns without action when there is no current row or its Tag does not hold a long id.
        if (_grille.CurrentRow?.Tag is not long id) return;
        var ligne = _grille.CurrentRow;
        // The prompt shows the amount and date exactly as formatted in the grid cells.
        if (MessageBox.Show($"Supprimer l'encaissement de {ligne.Cells["Mt"].Value} du {ligne.Cells["Date"].Value} ?",
                "ScolarTE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            EncaissementService.Supprimer(id, _titre.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Suppression impossible :\n" + ex.Message, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // OK is returned only after a successful deletion, so the caller reloads the titre and its
        // status.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Stored text that DateTime parses in the current culture is shown as day/month/year, where
    /// "/" becomes the culture's date separator; anything unparseable is shown unchanged, so bad
    /// data still appears in the grid.
    /// </summary>
    private static string FormatDate(string s)
        => DateTime.TryParse(s, out var d) ? d.ToString("dd/MM/yyyy") : s;
}

/*
 * Account management dialog with two modes, chosen by _choisi: null means the fields create a new
 * account, and non-null means they edit the selected one. Charger reloads the grid from
 * UserService and returns to creation mode, and selecting a row runs Choisir to fill the fields.
 * Enregistrer and Supprimer validate, call UserService, then run Charger again so the grid and the
 * mode match the database. A last-active-administrator check runs before any save that would
 * demote or deactivate such an account, and before any deletion.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>
/// Comptes utilisateurs (administrateur, poste rédacteur) : liste, création, modification du nom,
/// du rôle et de l'état, nouveau mot de passe, suppression. Il reste toujours au moins un
/// administrateur actif.
/// </summary>
internal sealed class UtilisateursForm : Form
{
    private readonly DataGridView _grille = Ui.Grid();
    private readonly TextBox _identifiant = Ui.Input();
    private readonly TextBox _nom = Ui.Input();
    private readonly ComboBox _role = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
    private readonly TextBox _mdp = Ui.Input();
    private readonly TextBox _mdp2 = Ui.Input();
    /// <summary>
    /// In creation mode this box is disabled and checked, because CreerUtilisateur receives no
    /// active state; it only matters when editing.
    /// </summary>
    private readonly CheckBox _actif = new() { Text = "Compte actif", Font = new Font("Segoe UI", 9f), Checked = true };
    private readonly Label _mode = new() { AutoSize = true, ForeColor = Ui.Muted };

    /// <summary>Compte sélectionné ; null pour la création d'un compte.</summary>
    private Utilisateur? _choisi;

    public UtilisateursForm()
    {
        Text = "ScolarTE — Comptes utilisateurs";
        if (Ui.AppIcon is { } ic) Icon = ic;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(720, 540);

        var titre = Ui.TitleLabel("Comptes utilisateurs");
        titre.Location = new Point(24, 18);
        Controls.Add(titre);

        var conteneur = new Panel { BorderStyle = BorderStyle.FixedSingle };
        conteneur.SetBounds(24, 60, 672, 200);
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Identifiant", HeaderText = "Identifiant", FillWeight = 120 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nom", HeaderText = "Nom", FillWeight = 200 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Role", HeaderText = "Rôle", FillWeight = 120 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Actif", HeaderText = "Actif", FillWeight = 60 });
        // Clearing rows or the selection also raises SelectionChanged; Choisir then returns early
        // and leaves _choisi as it was, which is why callers follow up with Vider.
        _grille.SelectionChanged += (_, _) => Choisir();
        conteneur.Controls.Add(_grille);
        Controls.Add(conteneur);

        _mode.Location = new Point(24, 272);
        Controls.Add(_mode);
        Ui.Champ(this, "Identifiant *", _identifiant, 24, 296, 200);
        Ui.Champ(this, "Nom et prénom *", _nom, 236, 296, 240);
        Ui.Champ(this, "Rôle", _role, 488, 296, 208);
        // Vider and Choisir select items by these same values, so SelectedItem is always one of
        // the two constants.
        _role.Items.AddRange(new object[] { UserService.RoleUtilisateur, UserService.RoleAdmin });
        _mdp.UseSystemPasswordChar = true;
        _mdp2.UseSystemPasswordChar = true;
        Ui.Champ(this, "Mot de passe", _mdp, 24, 352, 200);
        Ui.Champ(this, "Confirmer le mot de passe", _mdp2, 236, 352, 240);
        _actif.SetBounds(488, 374, 208, 22);
        Controls.Add(_actif);

        var nouveau = Ui.SecondaryButton("Nouveau compte");
        nouveau.SetBounds(24, 420, 150, 34);
        // ClearSelection alone would leave _choisi set, since Choisir ignores an empty selection;
        // Vider is what switches back to creation mode.
        nouveau.Click += (_, _) => { _grille.ClearSelection(); Vider(); };
        Controls.Add(nouveau);

        var enregistrer = Ui.PrimaryButton("Enregistrer");
        enregistrer.SetBounds(186, 420, 150, 34);
        enregistrer.Click += (_, _) => Enregistrer();
        Controls.Add(enregistrer);

        var supprimer = Ui.SecondaryButton("Supprimer le compte");
        supprimer.SetBounds(348, 420, 170, 34);
        supprimer.Click += (_, _) => Supprimer();
        Controls.Add(supprimer);

        var fermer = Ui.SecondaryButton("Fermer");
        fermer.SetBounds(596, 486, 100, 34);
        fermer.Click += (_, _) => Close();
        Controls.Add(fermer);
        CancelButton = fermer;

        Charger();
    }

    /// <summary>
    /// Rebuilds the grid with one row per account and the Utilisateur object in the row's Tag, for
    /// Choisir. It then clears any selection made while rows were added, so the form ends in
    /// creation mode.
    /// </summary>
    private void Charger()
    {
        _grille.Rows.Clear();
        foreach (var u in UserService.Lister())
        {
            int i = _grille.Rows.Add(u.Identifiant, u.Nom, u.Role, u.Actif ? "Oui" : "Non");
            _grille.Rows[i].Tag = u;
        }
        // Sans sélection, les champs servent à créer un compte.
        _grille.ClearSelection();
        Vider();
    }

    /// <summary>
    /// Resets every field for a new account; the identifier is editable again and the password
    /// fields are emptied.
    /// </summary>
    private void Vider()
    {
        _choisi = null;
        _identifiant.ReadOnly = false;
        _identifiant.Text = "";
        _nom.Text = "";
        _role.SelectedItem = UserService.RoleUtilisateur;
        _actif.Checked = true;
        // See the note on _actif: creation ignores this box, so it cannot be unchecked here.
        _actif.Enabled = false;
        _mdp.Text = "";
        _mdp2.Text = "";
        _mode.Text = "Nouveau compte : identifiant, nom, rôle et mot de passe (4 caractères au moins, saisi deux fois).";
    }

    /// <summary>
    /// Copies the selected account into the fields and makes the identifier read-only. Password
    /// fields are emptied so nothing is changed unless the user types a new password.
    /// </summary>
    private void Choisir()
    {
        if (_grille.SelectedRows.Count == 0 || _grille.SelectedRows[0].Tag is not Utilisateur u) return;
        _choisi = u;
        // L'identifiant ne change pas ; un mot de passe saisi remplace l'ancien.
        _identifiant.ReadOnly = true;
        _identifiant.Text = u.Identifiant;
        _nom.Text = u.Nom;
        // The role is shown from EstAdministrateur, so any stored role other than administrator
        // appears as the user role.
        _role.SelectedItem = u.EstAdministrateur ? UserService.RoleAdmin : UserService.RoleUtilisateur;
        _actif.Enabled = true;
        _actif.Checked = u.Actif;
        _mdp.Text = "";
        _mdp2.Text = "";
        _mode.Text = "Compte « " + u.Identifiant + " » : laisser le mot de passe vide pour le garder.";
    }

    /// <summary>
    /// Validates in this order: required fields, password, last-administrator rule. It then creates
    /// or updates the account and reloads; each failed check shows a warning and keeps the typed
    /// values.
    /// </summary>
    private void Enregistrer()
    {
        var identifiant = _identifiant.Text.Trim();
        var nom = _nom.Text.Trim();
        var role = (string)_role.SelectedItem!;
        // Values are trimmed first, so an identifier or name made only of spaces counts as empty.
        if (nom.Length == 0 || identifiant.Length == 0)
        {
            Avertir("Le nom et l'identifiant sont obligatoires.");
            return;
        }
        // Le mot de passe est obligatoire à la création, facultatif en modification.
        if (_choisi is null || _mdp.Text.Length > 0 || _mdp2.Text.Length > 0)
        {
            // The length check counts untrimmed characters: "abc" is refused and "abcd" accepted.
            // When editing, typing only in the confirmation field also triggers these checks.
            if (_mdp.Text.Length < 4)
            {
                Avertir("Le mot de passe doit comporter au moins 4 caractères.");
                return;
            }
            // The comparison is exact and case-sensitive, so "Abcd" and "abcd" do not match.
            if (_mdp.Text != _mdp2.Text)
            {
                Avertir("Les deux mots de passe ne correspondent pas.");
                return;
            }
        }
        // The check uses the account's state as loaded, before the edit. With one active
        // administrator, the count is 1, so demoting that account or unchecking Actif is refused;
        // with two, the count is 2 and the change is allowed.
        if (_choisi is { } u && DernierAdministrateur(u) && (role != UserService.RoleAdmin || !_actif.Checked))
        {
            Avertir("Il doit rester au moins un administrateur actif.");
            return;
        }
        try
        {
            if (_choisi is null)
            {
                UserService.CreerUtilisateur(identifiant, nom, _mdp.Text, role);
            }
            else
            {
                // The edited values are written onto the selected Utilisateur object, which
                // Modifier then saves.
                _choisi.Nom = nom;
                _choisi.Role = role;
                _choisi.Actif = _actif.Checked;
                UserService.Modifier(_choisi);
                // The password is changed in a separate call after Modifier, only when a new one
                // was typed.
                if (_mdp.Text.Length > 0) UserService.ChangerMotDePasse(_choisi.Id, _mdp.Text);
            }
        }
        catch (Exception ex)
        {
            Avertir("Enregistrement du compte impossible :\n" + ex.Message);
            return;
        }
        // Reloading returns to creation mode, so the saved account must be selected again to edit
        // it.
        Charger();
    }

    /// <summary>
    /// Deletes the selected account after the last-administrator check and a confirmation; nothing
    /// happens in creation mode.
    /// </summary>
    private void Supprimer()
    {
        if (_choisi is not { } u) return;
        // A user-role or inactive account never counts as the last administrator, so it can always
        // be deleted.
        if (DernierAdministrateur(u))
        {
            Avertir("Il doit rester au moins un administrateur actif.");
            return;
        }
        if (MessageBox.Show($"Supprimer le compte « {u.Identifiant} » ?", "ScolarTE",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            UserService.SupprimerUtilisateur(u.Id);
        }
        catch (Exception ex)
        {
            Avertir("Suppression du compte impossible :\n" + ex.Message);
            return;
        }
        Charger();
    }

    /// <summary>Vrai si le compte est le seul administrateur actif.</summary>
    private static bool DernierAdministrateur(Utilisateur u)
        => u.EstAdministrateur && u.Actif && UserService.CompterAdministrateursActifs() <= 1;

    /// <summary>
    /// Shared warning box for every validation and service error in this dialog.
    /// </summary>
    private static void Avertir(string m) => MessageBox.Show(m, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

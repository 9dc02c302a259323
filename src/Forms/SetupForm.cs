/*
 * Runs the first-launch dialog that creates the administrator account from a name, a login and a
 * password typed twice. The constructor lays out the four labelled boxes through AddField, which
 * returns the next free vertical position. It binds the button, which is also the AcceptButton, to
 * Valider. Valider checks the input, calls UserService with the admin role, and sets DialogResult
 * to OK only once the account exists, so every early return leaves the dialog open.
 */
using ScolarTE.Services;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScolarTE.Forms;

/// <summary>Assistant de première exécution : création du compte administrateur.</summary>
internal sealed class SetupForm : Form
{
    private readonly TextBox _nom = new();
    private readonly TextBox _identifiant = new();
    private readonly TextBox _mdp = new() { UseSystemPasswordChar = true };
    private readonly TextBox _mdp2 = new() { UseSystemPasswordChar = true };

    public SetupForm()
    {
        Text = "ScolarTE — Installation";
        // When no application icon is available, the form keeps the default one.
        var icon = Ui.AppIcon;
        if (icon is not null)
        {
            Icon = icon;
        }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(460, 450);

        Controls.Add(new Label
        {
            Text = "Installation de ScolarTE",
            Font = new Font("Segoe UI", 13.5F, FontStyle.Bold),
            Location = new Point(28, 22),
            AutoSize = true,
        });
        Controls.Add(new Label
        {
            Text = "Première utilisation. Créez le compte administrateur : c'est lui qui pourra ensuite créer les comptes utilisateurs et configurer les établissements émetteurs.",
            Location = new Point(28, 56),
            Size = new Size(404, 60),
            ForeColor = Color.FromArgb(90, 90, 90),
        });

        // Fields start at y = 128 and each takes 62 pixels: 128, 190, 252 and 314, leaving y at
        // 376. The button then sits at 384 and ends at 420, inside the 450-pixel client height.
        int y = 128;
        y = AddField("Nom et prénom", _nom, 28, 404, y);
        y = AddField("Identifiant de connexion", _identifiant, 28, 404, y);
        y = AddField("Mot de passe", _mdp, 28, 404, y);
        y = AddField("Confirmer le mot de passe", _mdp2, 28, 404, y);

        var ok = Ui.PrimaryButton("Créer le compte administrateur");
        ok.SetBounds(28, y + 8, 404, 36);
        ok.Click += (_, _) => Valider();
        Controls.Add(ok);
        AcceptButton = ok;
    }

    /// <summary>
    /// Puts the label at y and the box 20 pixels lower, then returns y + 62 so the next field lands
    /// below.
    /// </summary>
    private int AddField(string label, TextBox box, int x, int w, int y)
    {
        Controls.Add(new Label { Text = label, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        box.SetBounds(x, y + 20, w, 26);
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
        return y + 62;
    }

    private void Valider()
    {
        // Name and login are trimmed before the checks and the call, but the password is used
        // exactly as typed, spaces included.
        var nom = _nom.Text.Trim();
        var identifiant = _identifiant.Text.Trim();
        if (nom.Length == 0 || identifiant.Length == 0)
        {
            Avertir("Le nom et l'identifiant sont obligatoires.");
            return;
        }
        // The minimum length is checked on the first box only; the equality test below carries the
        // rule over to the confirmation box.
        if (_mdp.Text.Length < 4)
        {
            Avertir("Le mot de passe doit comporter au moins 4 caractères.");
            return;
        }
        if (_mdp.Text != _mdp2.Text)
        {
            Avertir("Les deux mots de passe ne correspondent pas.");
            return;
        }
        try
        {
            // The first account is always created with the administrator role; a failure such
            // as a duplicate login is shown to the user and the dialog stays open.
            UserService.CreerUtilisateur(identifiant, nom, _mdp.Text, UserService.RoleAdmin);
        }
        catch (Exception ex)
        {
            Avertir("Création du compte impossible :\n" + ex.Message);
            return;
        }
        MessageBox.Show("Compte administrateur créé. Vous pouvez maintenant vous connecter.", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Setting DialogResult before Close makes ShowDialog return OK to the caller; the early
        // returns above never reach this line.
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string m) => MessageBox.Show(m, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

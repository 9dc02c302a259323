/*
 * Shows a fixed-size sign-in dialog that collects an identifier and a masked password and checks
 * them through UserService.Authentifier. On success it stores the returned user in
 * AppSession.CurrentUser and closes with DialogResult.OK. Empty or rejected input shows a warning
 * and leaves the dialog open for another try.
 */
using ScolarTE.Services;

namespace ScolarTE.Forms;

internal sealed class LoginForm : Form
{
    private readonly TextBox _identifiant = new();
    private readonly TextBox _mdp = new() { UseSystemPasswordChar = true };

    public LoginForm()
    {
        Text = "ScolarTE — Connexion";
        var icon = Ui.AppIcon;
        if (icon != null) Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(380, 270);

        Controls.Add(new Label { Text = "Connexion", Font = new Font("Segoe UI", 13.5F, FontStyle.Bold), Location = new Point(28, 22), AutoSize = true });

        int y = 76;
        // AddField returns the next free vertical position, so each field stacks 58 pixels below
        // the previous one: 76 becomes 134, then 192, which puts the button at 200.
        y = AddField("Identifiant", _identifiant, 28, 324, y);
        y = AddField("Mot de passe", _mdp, 28, 324, y);

        var btn = Ui.PrimaryButton("Se connecter");
        btn.SetBounds(28, y + 8, 324, 36);
        btn.Click += (_, _) => Valider();
        Controls.Add(btn);
        // AcceptButton makes Enter in either box run the same validation as a click.
        AcceptButton = btn;
    }

    private int AddField(string label, TextBox box, int x, int w, int y)
    {
        Controls.Add(new Label { Text = label, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        box.SetBounds(x, y + 20, w, 26);
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
        return y + 58;
    }

    private void Valider()
    {
        // Only the identifier is trimmed, so a whitespace-only identifier counts as empty; the
        // password is passed exactly as typed.
        string id = _identifiant.Text.Trim();
        if (id.Length == 0 || _mdp.Text.Length == 0) { Avertir("Identifiant et mot de passe sont obligatoires."); return; }

        var u = UserService.Authentifier(id, _mdp.Text);
        if (u == null) { Avertir("Identifiant ou mot de passe incorrect (ou compte désactivé)."); return; }

        // The session user is set before DialogResult, so the caller finds the user in place once
        // it sees OK.
        AppSession.CurrentUser = u;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string m)
        => MessageBox.Show(m, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

/*
 * Shows the establishments in a grid and lets the rédacteur role open an edit dialog for a new or
 * selected one. The constructor builds a header, then a toolbar whose buttons are enabled from the
 * AppSession role flags, then the grid, and fills the grid through Charger. Each row keeps the
 * establishment Id in its Tag. EditerSelection reads that Id back, loads the record and hands it
 * to Editer. After an OK result, Editer reloads the grid and refreshes the parent's banner.
 */
using ScolarTE.Services;
using System.Drawing;
using System.Windows.Forms;

namespace ScolarTE.Forms;

/// <summary>Onglet de gestion des établissements. La modification est réservée au
/// rédacteur ; les autres utilisateurs n'ont qu'un accès en lecture.</summary>
internal sealed class ReglagesView : UserControl
{
    /// <summary>
    /// Owner of every modal dialog opened here, and the target of the banner refresh after a save.
    /// </summary>
    private readonly MainForm _parent;
    private readonly DataGridView _grille = Ui.Grid();

    public ReglagesView(MainForm parent)
    {
        _parent = parent;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(26, 22, 26, 20);

        var head = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.White };
        var titre = Ui.TitleLabel("Réglages — Établissements");
        titre.Location = new Point(0, 0);
        var sous = new Label
        {
            Text = "Coordonnées, signataires (ordonnateur + comptable public), bloc recouvrement, moyens de règlement. Ces données sont figées dans chaque TE au moment de son émission.",
            ForeColor = Ui.Muted,
            Location = new Point(0, 34),
            Size = new Size(900, 40),
        };
        head.Controls.Add(titre);
        head.Controls.Add(sous);

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
        var nouveau = Ui.PrimaryButton("+  Nouvel établissement");
        nouveau.SetBounds(0, 8, 200, 34);
        // The button is only disabled here, so the edit form itself does not check the role; every
        // path of this view to the form checks it.
        nouveau.Enabled = AppSession.EstRedacteur;
        // Passing null rather than a loaded record is how this button asks the edit dialog for a
        // new establishment.
        nouveau.Click += (_, _) => Editer(null);
        toolbar.Controls.Add(nouveau);
        var modif = Ui.SecondaryButton("Modifier la sélection");
        modif.SetBounds(212, 8, 180, 34);
        modif.Enabled = AppSession.EstRedacteur;
        modif.Click += (_, _) => EditerSelection();
        toolbar.Controls.Add(modif);
        var utilisateurs = Ui.SecondaryButton("Utilisateurs…");
        utilisateurs.SetBounds(404, 8, 130, 34);
        // Les comptes sont gérés par un administrateur, sur le poste rédacteur.
        utilisateurs.Enabled = AppSession.EstRedacteur && AppSession.CurrentUser?.EstAdministrateur == true;
        // The users dialog is modal and is disposed when it closes; the establishment grid is not
        // reloaded afterwards.
        utilisateurs.Click += (_, _) =>
        {
            using var f = new UtilisateursForm();
            f.ShowDialog(_parent);
        };
        toolbar.Controls.Add(utilisateurs);
        // Read-only users get a notice just right of the users button, whose right edge sits at
        // 404 + 130 = 534 pixels.
        if (!AppSession.EstRedacteur)
        {
            toolbar.Controls.Add(new Label { Text = "Lecture seule — réservé au rédacteur.", ForeColor = Ui.Ambre, AutoSize = true, Location = new Point(546, 16) });
        }

        _grille.Dock = DockStyle.Fill;
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Intitule", HeaderText = "Intitulé", FillWeight = 220 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Adresse", HeaderText = "Adresse", FillWeight = 260 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rne", HeaderText = "RNE", FillWeight = 80 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ord", HeaderText = "Ordonnateur", FillWeight = 140 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cp", HeaderText = "Comptable public", FillWeight = 140 });
        _grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "Actif", HeaderText = "Actif", FillWeight = 60 });
        // Comme « Modifier la sélection », le double-clic n'ouvre la fiche que sur le poste rédacteur.
        _grille.CellDoubleClick += (_, _) => { if (AppSession.EstRedacteur) EditerSelection(); };

        // Docked controls added later are laid out first, so the header ends up on top, the
        // toolbar sits under it, and the grid fills what is left.
        Controls.Add(_grille);
        Controls.Add(toolbar);
        Controls.Add(head);
        Charger();
    }

    /// <summary>
    /// Rebuilds every row from scratch, so additions, edits and changes of the Actif flag all
    /// appear after a save.
    /// </summary>
    private void Charger()
    {
        _grille.Rows.Clear();
        foreach (var e in EtablissementService.Lister(false))
        {
            // Joins street, postcode and town, then strips the separators left by empty parts.
            // With an empty street the text starts with ", ", which the three trims reduce to
            // "postcode town". With all three parts empty, the cell ends up blank.
            var adr = (e.Adresse + ", " + e.CodePostal + " " + e.Commune).Trim().Trim(',').Trim();
            var i = _grille.Rows.Add(e.Intitule, adr, e.NumeroOpale, e.OrdNom, e.CpNom, e.Actif ? "Oui" : "Non");
            // The Id is kept as the row Tag. EditerSelection only accepts it as a long, so the Id
            // type and that pattern must stay in step.
            _grille.Rows[i].Tag = e.Id;
        }
    }

    private void EditerSelection()
    {
        // With no current row, or a row whose Tag is not a long, the method returns without
        // opening anything.
        if (_grille.CurrentRow?.Tag is not long id)
        {
            return;
        }
        // The record is reloaded from the service because the grid cells hold only formatted
        // summary text.
        Editer(EtablissementService.Charger(id));
    }

    /// <summary>
    /// Opens the edit dialog modally over the main form. On any result other than OK, nothing is
    /// reloaded or refreshed.
    /// </summary>
    private void Editer(Etablissement? e)
    {
        using var f = new EtablissementEditForm(e);
        if (f.ShowDialog(_parent) == DialogResult.OK)
        {
            Charger();
            // Sélectionner le premier établissement actif si aucun ne l'est encore.
            if (AppSession.EtablissementActifId is null)
            {
                var actifs = EtablissementService.Lister(true);
                if (actifs.Count > 0)
                {
                    AppSession.EtablissementActifId = actifs[0].Id;
                }
            }
            // The banner is refreshed after every saved edit, whether or not an active
            // establishment was just chosen.
            _parent.RafraichirBandeauEtab();
        }
    }
}

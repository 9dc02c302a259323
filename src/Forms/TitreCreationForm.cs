/*
 * Builds one Titre for a chosen Eleve, covering every debtor the user ticks and every unpaid line
 * they keep. Typing in the search box runs Rechercher, which fills the result list and selects its
 * first hit. That selection runs ChoisirEleve, which rebuilds the debtor check boxes and the debt
 * grid, then calls RecalculerTotal. _resps and _checksResps are filled in one loop, so index i in
 * one matches index i in the other. Creer validates the inputs and copies the establishment,
 * debtors and ticked lines into a Titre. It saves the Titre through TitreService, sets IdCree,
 * then reloads the Titre by id and writes its PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>
/// Création d'un titre exécutoire : recherche de l'élève, choix du (des) débiteur(s) solidaire(s),
/// sélection des créances impayées incluses. Le titre regroupe tous les débiteurs cochés.
/// </summary>
internal sealed class TitreCreationForm : Form
{
    /// <summary>
    /// _exercice starts at ExerciceCourant(). ChoisirEleve overwrites it with the first non-blank
    /// Exercice among the student's unpaid debts, and Creer stores its trimmed text as
    /// ExerciceOrigine.
    /// </summary>
    private readonly TextBox _recherche, _exercice, _objet;
    private readonly ListBox _resultats;
    private readonly Panel _detail;
    private readonly Label _eleveLabel;
    private readonly DateTimePicker _dateEmission;
    /// <summary>
    /// Cleared and refilled on every student selection, along with _checksResps.
    /// </summary>
    private readonly FlowLayoutPanel _responsables;   // un pavé (case à cocher + adresse) par responsable
    private readonly DataGridView _creances;
    private readonly Label _total;

    /// <summary>
    /// Stays null until a result row is selected; Creer refuses to build anything while it is null.
    /// </summary>
    private Eleve? _eleveChoisi;
    /// <summary>
    /// Holds the Responsable objects in the same order as the boxes in _checksResps, so Creer can
    /// turn a checked box index back into its Responsable with _resps[i].
    /// </summary>
    private List<Responsable> _resps = new();
    private readonly List<CheckBox> _checksResps = new();
    /// <summary>
    /// Each grid row also carries its own CreanceImpayee in Tag, and RecalculerTotal and Creer read
    /// amounts from there.
    /// </summary>
    private List<CreanceImpayee> _creancesImpayees = new();
    /// <summary>
    /// Set only once TitreService.Creer has returned. A non-null value tells the caller, and the
    /// catch block in Creer, that the record exists even if the PDF step failed.
    /// </summary>
    public long? IdCree { get; private set; }

    public TitreCreationForm()
    {
        Text = "ScolarTE — Nouveau titre exécutoire";
        if (Ui.AppIcon != null) Icon = Ui.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1080, 760);
        MinimumSize = new Size(960, 640);
        BackColor = Color.FromArgb(251, 251, 252);
        Font = new Font("Segoe UI", 9F);
        Padding = new Padding(20, 16, 20, 16);

        _recherche = Ui.Input();
        _resultats = new ListBox { Font = new Font("Segoe UI", 9.5F) };
        _detail = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(14) };
        _eleveLabel = new Label { Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, ForeColor = Ui.Accent };
        _dateEmission = new DateTimePicker { Format = DateTimePickerFormat.Short };
        _exercice = Ui.Input();
        _responsables = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true };
        _objet = Ui.Input();
        _creances = Ui.Grid();
        _total = new Label { Font = new Font("Segoe UI", 13F, FontStyle.Bold), AutoSize = true, ForeColor = Ui.Accent };

        // Docking is laid out from the back of the z-order, and controls added later sit further
        // back. The header (Top) and footer (Bottom) therefore claim their edges first, and the
        // Fill body added first gets only the space left between them.
        Controls.Add(BuildCorps());
        Controls.Add(BuildBas());
        Controls.Add(BuildEntete());
    }

    // ───────────────────────── entête / pied ─────────────────────────

    private static Panel BuildEntete()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(251, 251, 252) };
        var titre = Ui.TitleLabel("Nouveau titre exécutoire");
        titre.Location = new Point(0, 0);
        var aide = new Label
        {
            Text = "Recherchez l'élève, désignez le ou les débiteurs solidaires, sélectionnez les créances à inclure.",
            ForeColor = Ui.Muted, Location = new Point(0, 34), AutoSize = true
        };
        p.Controls.Add(titre);
        p.Controls.Add(aide);
        return p;
    }

    private Panel BuildBas()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(251, 251, 252) };
        var btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.Size = new Size(110, 34);
        // Cancel sets DialogResult before closing, so a caller using ShowDialog sees Cancel and
        // IdCree stays null.
        btnAnnuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

        var btnCreer = Ui.SuccessButton("Générer le titre exécutoire");
        btnCreer.Size = new Size(240, 34);
        btnCreer.Click += (_, _) => Creer();

        p.Controls.Add(btnAnnuler);
        p.Controls.Add(btnCreer);
        // Puts the create button against the right edge and the cancel button 8 px to its left.
        // With a panel 1040 px wide, the create button sits at x=800 and cancel at 800−110−8=682.
        // Math.Max keeps both at x≥0 when the panel is narrower than the buttons.
        void AligneBoutons()
        {
            int y = 12;
            btnCreer.Location = new Point(Math.Max(0, p.Width - btnCreer.Width), y);
            btnAnnuler.Location = new Point(Math.Max(0, btnCreer.Left - btnAnnuler.Width - 8), y);
        }
        AligneBoutons();
        // The panel is docked to the bottom, so its width follows the form and the buttons must be
        // repositioned on each resize.
        p.Resize += (_, _) => AligneBoutons();
        return p;
    }

    // ───────────────────────── corps ─────────────────────────

    private Panel BuildCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(251, 251, 252) };
        // BuildDetail fills _detail before it is docked. It is added first so that the left column
        // (340 px) and the 16 px separator, added after it, take the left edge before it fills the
        // rest.
        BuildDetail();
        _detail.Dock = DockStyle.Fill;
        var sep = new Panel { Dock = DockStyle.Left, Width = 16, BackColor = Color.FromArgb(251, 251, 252) };
        var gauche = BuildGauche();

        corps.Controls.Add(_detail);
        corps.Controls.Add(sep);
        corps.Controls.Add(gauche);
        return corps;
    }

    private Panel BuildGauche()
    {
        var p = new Panel { Dock = DockStyle.Left, Width = 340, BackColor = Color.FromArgb(251, 251, 252) };
        _resultats.Dock = DockStyle.Fill;
        // Each change of selection, including the automatic one in Rechercher, reloads the debtors
        // and debts for the new student.
        _resultats.SelectedIndexChanged += (_, _) => ChoisirEleve();
        p.Controls.Add(_resultats);

        // Two Top-docked controls: the label, added last, ends up topmost, with the search box
        // just under it and the list filling the remaining height.
        _recherche.Dock = DockStyle.Top;
        _recherche.Height = 28;
        // A new search runs on every keystroke, replacing the previous results.
        _recherche.TextChanged += (_, _) => Rechercher();
        p.Controls.Add(_recherche);
        var lbl = new Label { Text = "Élève (nom, prénom ou identifiant tiers)", ForeColor = Ui.Muted,
            Font = new Font("Segoe UI", 9F), Dock = DockStyle.Top, Height = 22 };
        p.Controls.Add(lbl);
        return p;
    }

    private void BuildDetail()
    {
        // La grille remplit le reste de _detail
        var sectionCreances = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var lblCreances = new Label
        {
            Text = "Créances impayées à inclure",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Ui.Muted,
            Dock = DockStyle.Top, Height = 24, Padding = new Padding(0, 6, 0, 0)
        };
        var grille = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        // Must run before the grid is placed in its bordered panel, because it sets the grid's
        // Dock, columns and event handlers.
        ConfigurerGrilleCreances();
        grille.Controls.Add(_creances);
        sectionCreances.Controls.Add(grille);
        sectionCreances.Controls.Add(lblCreances);

        // Total (pied du sous-panel _detail)
        var pied = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.White };
        var totalLib = new Label { Text = "Total :", Location = new Point(0, 8), AutoSize = true, ForeColor = Ui.Muted, Font = new Font("Segoe UI", 9.5F) };
        _total.Location = new Point(48, 4);
        _total.Text = "0,00 €";
        pied.Controls.Add(_total);
        pied.Controls.Add(totalLib);

        // The sections are created here but added in reverse: among the Top-docked panels, the one
        // added last sits highest. The resulting order is student name, then date/fiscal year,
        // debtors, object, and the debt grid filling what the Bottom total bar leaves.
        var secObjet = SectionObjet();
        var secResps = SectionResponsables();
        var secInfo = SectionInfo();
        var secEleve = SectionEleve();
        _detail.Controls.Add(sectionCreances);
        _detail.Controls.Add(pied);
        _detail.Controls.Add(secObjet);
        _detail.Controls.Add(secResps);
        _detail.Controls.Add(secInfo);
        _detail.Controls.Add(secEleve);
    }

    private Panel SectionEleve()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.White };
        _eleveLabel.Location = new Point(0, 4);
        p.Controls.Add(_eleveLabel);
        return p;
    }

    private Panel SectionInfo()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
        var l1 = Ui.FieldLabel("Date d'émission");
        l1.Location = new Point(0, 0);
        _dateEmission.SetBounds(0, 20, 160, 26);
        _dateEmission.Value = DateTime.Today;
        _dateEmission.Font = new Font("Segoe UI", 9.5F);
        var l2 = Ui.FieldLabel("Exercice d'origine");
        l2.Location = new Point(176, 0);
        _exercice.SetBounds(176, 20, 160, 26);
        _exercice.Text = ExerciceCourant();

        p.Controls.Add(l1); p.Controls.Add(_dateEmission);
        p.Controls.Add(l2); p.Controls.Add(_exercice);
        return p;
    }

    private Panel SectionResponsables()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 142, BackColor = Color.White };
        var lbl = new Label
        {
            Text = "Débiteurs solidaires (responsables)",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Ui.Muted,
            Location = new Point(0, 0), AutoSize = true
        };
        p.Controls.Add(lbl);
        var conteneur = new Panel { BackColor = Color.White };
        // The width comes from p.ClientSize at construction time. The four-side anchor then
        // stretches the container as p grows with the docked layout.
        conteneur.SetBounds(0, 20, p.ClientSize.Width, 118);
        conteneur.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _responsables.Dock = DockStyle.Fill;
        conteneur.Controls.Add(_responsables);
        p.Controls.Add(conteneur);
        return p;
    }

    private Panel SectionObjet()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
        var l = Ui.FieldLabel("Objet de la créance (appliqué à toutes les lignes sélectionnées)");
        l.Location = new Point(0, 0);
        // Same approach as the debtor container: the initial width is taken from the panel, and
        // the anchor keeps the box spanning the panel's width afterwards.
        _objet.SetBounds(0, 20, p.ClientSize.Width, 26);
        _objet.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _objet.Text = "Restauration scolaire";
        p.Controls.Add(l); p.Controls.Add(_objet);
        return p;
    }

    private void ConfigurerGrilleCreances()
    {
        _creances.Dock = DockStyle.Fill;
        // The grid as a whole is editable, but Ref, Compte and Mt are set read-only per column.
        // Only the tick box, Date and Exercice can be changed, and Creer reads those edited
        // values.
        _creances.ReadOnly = false;
        _creances.MultiSelect = true;
        _creances.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _creances.Columns.Clear();
        // "Sel" is tested as Value is bool b && b everywhere, so a null or non-bool value counts
        // as unticked.
        _creances.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "", FillWeight = 30 });
        _creances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "N° créance", FillWeight = 110, ReadOnly = true });
        _creances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date d'émission", FillWeight = 110, ReadOnly = false });
        _creances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Exercice", HeaderText = "Exercice", FillWeight = 80, ReadOnly = false });
        _creances.Columns.Add(new DataGridViewTextBoxColumn { Name = "Compte", HeaderText = "Compte", FillWeight = 80, ReadOnly = true });
        _creances.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Mt", HeaderText = "Solde dû", FillWeight = 90, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0) }
        });
        // The total follows every committed change to any cell, but only ticked rows with a
        // CreanceImpayee Tag affect it.
        _creances.CellValueChanged += (_, _) => RecalculerTotal();
        _creances.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A DataGridView check box stays uncommitted until the cell loses focus, so
            // CellValueChanged would not fire on the click itself. Committing as soon as the cell
            // turns dirty makes the total update on every tick or untick.
            if (_creances.IsCurrentCellDirty) _creances.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
    }

    private static string ExerciceCourant()
    {
        // In month 9 or later of year N this yields "N-N+1"; in months 1 to 8 of year N it yields
        // "N-1-N".
        int annee = DateTime.Today.Year;
        // Année scolaire : sept N → août N+1
        return DateTime.Today.Month >= 9 ? $"{annee}-{annee + 1}" : $"{annee - 1}-{annee}";
    }

    // ───────────────────────── actions ─────────────────────────

    private void Rechercher()
    {
        // The list is emptied first, so a blank or whitespace-only query leaves it empty and no
        // search is made.
        _resultats.Items.Clear();
        string q = _recherche.Text.Trim();
        if (q.Length < 1) return;
        var eleves = AnnuaireService.RechercherEleves(q, 50);
        foreach (var e in eleves) _resultats.Items.Add(new EleveItem(e));
        // Selecting index 0 raises SelectedIndexChanged, so the first student's details load
        // without an extra click.
        if (_resultats.Items.Count > 0) _resultats.SelectedIndex = 0;
    }

    private void ChoisirEleve()
    {
        _eleveChoisi = (_resultats.SelectedItem as EleveItem)?.Eleve;
        // With no selection, only the name label is cleared; the debtor boxes and grid keep their
        // previous contents until another student is chosen.
        if (_eleveChoisi == null) { _eleveLabel.Text = ""; return; }

        _eleveLabel.Text = _eleveChoisi.NomComplet;
        _responsables.Controls.Clear();
        _checksResps.Clear();

        _resps = AnnuaireService.ResponsablesDeLEleve(_eleveChoisi.IdTiers);
        foreach (var r in _resps)
        {
            // Every responsible starts checked, so by default all of them become debtors on the
            // title.
            var chk = new CheckBox
            {
                Text = FormatResponsable(r),
                AutoSize = false,
                Size = new Size(252, 110),
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 8, 8),
                Checked = true,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.TopLeft,
                CheckAlign = ContentAlignment.TopLeft
            };
            _checksResps.Add(chk);
            _responsables.Controls.Add(chk);
        }

        // Every row is added with its "Sel" cell set to true, so all unpaid debts start included
        // in the total.
        _creances.Rows.Clear();
        _creancesImpayees = AnnuaireService.CreancesImpayeesDeLEleve(_eleveChoisi.IdTiers);
        foreach (var c in _creancesImpayees)
        {
            int idx = _creances.Rows.Add(true, c.Reference, FormatDate(c.Echeance), c.Exercice, c.Compte, Montant.Formater(c.MontantDu));
            // The amount used for totals and for the title comes from this Tag, not from the
            // formatted "Mt" text.
            _creances.Rows[idx].Tag = c;
        }
        // L'exercice proposé suit celui de la première créance qui en indique un.
        var ex = _creancesImpayees.Select(c => c.Exercice).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        // When no debt carries a fiscal year, the box keeps whatever it already showed, either the
        // default or the previous student's value.
        if (ex.Length > 0) _exercice.Text = ex;
        RecalculerTotal();
    }

    /// <summary>Adresse sur plusieurs lignes pour le texte de la case à cocher d'un débiteur.</summary>
    private static string FormatResponsable(Responsable r)
    {
        // The first line is the full name, followed by each non-blank address line in order.
        var lignes = new List<string> { r.NomComplet };
        foreach (var a in new[] { r.Adresse1, r.Adresse2, r.Adresse3 })
            if (!string.IsNullOrWhiteSpace(a)) lignes.Add(a);
        // Trim drops the stray space when the postcode or city is blank; when both are blank the
        // result is empty and no town line is added.
        string ville = $"{r.CodePostal} {r.Ville}".Trim();
        if (ville.Length > 0) lignes.Add(ville);
        return string.Join("\n", lignes);
    }

    private void RecalculerTotal()
    {
        // Sums MontantDu over ticked rows only. Two ticked rows owing 12.50 and 7.50 plus one
        // unticked row give 20.00, which Montant.Formater then formats.
        decimal total = 0;
        foreach (DataGridViewRow row in _creances.Rows)
        {
            bool coche = row.Cells["Sel"].Value is bool b && b;
            if (coche && row.Tag is CreanceImpayee ci) total += ci.MontantDu;
        }
        _total.Text = Montant.Formater(total);
    }

    private void Creer()
    {
        // Checks run in order: write rights, student, at least one debtor, at least one line,
        // active establishment. The first failure warns and returns before anything is saved.
        if (!AppSession.EstRedacteur)
        {
            Avertir("Ce poste est en lecture seule."); return;
        }
        if (_eleveChoisi == null)
        {
            Avertir("Choisissez un élève."); return;
        }
        // Stores positions rather than objects; they index both _checksResps and _resps, which
        // share one order.
        var responsablesCoches = new List<int>();
        for (int i = 0; i < _checksResps.Count; i++)
            if (_checksResps[i].Checked) responsablesCoches.Add(i);
        if (responsablesCoches.Count == 0)
        {
            Avertir("Cochez au moins un débiteur solidaire."); return;
        }

        // Each chosen debt travels with the Date and Exercice text as edited in its row, trimmed
        // and with null cells read as "".
        var lignesChoisies = new List<(CreanceImpayee, string dateCreance, string exercice)>();
        foreach (DataGridViewRow row in _creances.Rows)
        {
            bool coche = row.Cells["Sel"].Value is bool b && b;
            if (!coche) continue;
            // Rows without a CreanceImpayee Tag are skipped even if ticked.
            if (row.Tag is not CreanceImpayee ci) continue;
            string dateStr = (row.Cells["Date"].Value?.ToString() ?? "").Trim();
            string exoStr = (row.Cells["Exercice"].Value?.ToString() ?? "").Trim();
            lignesChoisies.Add((ci, dateStr, exoStr));
        }
        if (lignesChoisies.Count == 0)
        {
            Avertir("Cochez au moins une créance."); return;
        }

        if (AppSession.EtablissementActifId == null)
        {
            Avertir("Aucun établissement actif."); return;
        }
        // The establishment is loaded fresh here and its fields are assigned onto the new Titre.
        // The Titre also takes DateCreation as yyyy-MM-dd from the picker, and Imputation from the
        // first non-blank Compte among the chosen lines, or "" if there is none.
        var etab = EtablissementService.Charger(AppSession.EtablissementActifId.Value);
        if (etab == null)
        {
            Avertir("Établissement introuvable."); return;
        }

        // Un seul titre, regroupant tous les débiteurs cochés.
        var titre = new Titre
        {
            DateCreation = _dateEmission.Value.ToString("yyyy-MM-dd"),
            EtabId = etab.Id,
            EtabNumeroOpale = etab.NumeroOpale,
            EtabIntitule = etab.Intitule,
            EtabAdresse = etab.Adresse,
            EtabCodePostal = etab.CodePostal,
            EtabCommune = etab.Commune,
            EtabTelephone = etab.Telephone,
            EtabEmail = etab.Email,
            EtabOrdNom = etab.OrdNom,
            EtabOrdFonction = etab.OrdFonction,
            EtabCpNom = etab.CpNom,
            EtabCpFonction = etab.CpFonction,
            EtabLieuSignature = etab.LieuSignature,
            EtabRecNom = etab.RecNom,
            EtabRecService = etab.RecService,
            EtabRecAdresse = etab.RecAdresse,
            EtabRecCodePostal = etab.RecCodePostal,
            EtabRecCommune = etab.RecCommune,
            EtabRecTelephone = etab.RecTelephone,
            EtabRecEmail = etab.RecEmail,
            EtabRegOrdreCheque = etab.RegOrdreCheque,
            EtabRegIntituleCompte = etab.RegIntituleCompte,
            EtabRegIban = etab.RegIban,
            EtabRegBic = etab.RegBic,
            EtabRegCaisse = etab.RegCaisse,
            EleveIdTiers = _eleveChoisi.IdTiers,
            EleveNom = _eleveChoisi.Nom,
            ElevePrenom = _eleveChoisi.Prenom,
            IdCreateur = AppSession.CurrentUser?.Id,
            ExerciceOrigine = _exercice.Text.Trim(),
            Imputation = lignesChoisies.Select(x => x.Item1.Compte).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? ""
        };
        // Debtors are added in the same order as their check boxes appear.
        foreach (int i in responsablesCoches)
        {
            var r = _resps[i];
            titre.Debiteurs.Add(new TitreDebiteur
            {
                IdTiers = r.IdTiers,
                Civilite = r.Civilite,
                Nom = r.Nom,
                Prenom = r.Prenom,
                Adresse1 = r.Adresse1,
                Adresse2 = r.Adresse2,
                Adresse3 = r.Adresse3,
                CodePostal = r.CodePostal,
                Ville = r.Ville
            });
        }

        string objet = _objet.Text.Trim();
        // A blank object falls back to the same default text the box starts with.
        if (objet.Length == 0) objet = "Restauration scolaire";
        // DateCreance is the edited grid date normalised to ISO, falling back to the debt's
        // Echeance when left blank. Exercice is the edited cell text as is, and may be empty.
        foreach (var (ci, dateStr, exoStr) in lignesChoisies)
        {
            titre.Creances.Add(new TitreCreance
            {
                Objet = objet,
                Reference = ci.Reference,
                DateCreance = NormaliserDate(dateStr, ci.Echeance),
                Exercice = exoStr,
                Compte = ci.Compte,
                Montant = ci.MontantDu
            });
        }

        try
        {
            // Returns the new id and a reference; the reference also becomes the PDF file name.
            var (id, reference) = TitreService.Creer(titre);
            // IdCree is set before the PDF step. If the folder, reload or PDF writing throws, the
            // title is already saved: the dialog closes on OK and the record opens, whose "Ouvrir le
            // PDF" writes the missing file.
            IdCree = id;

            // PDF généré immédiatement
            string dossier = System.IO.Path.Combine(AppSession.AppFolder, "PDF");
            // CreateDirectory does nothing when the folder already exists, so this runs safely on
            // every creation.
            System.IO.Directory.CreateDirectory(dossier);
            string fichier = System.IO.Path.Combine(dossier, reference + ".pdf");
            // The title is reloaded by id, so the PDF is built from what the service returns
            // rather than from the in-memory object.
            var chargé = TitreService.Charger(id)!;
            TitrePdf.Generer(chargé, fichier);

            MessageBox.Show($"Titre exécutoire {reference} créé.\n\nPDF enregistré :\n{fichier}",
                "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // When IdCree is still null the save itself failed, so the dialog stays open with all
            // inputs kept and the user can retry.
            Avertir((IdCree is null ? "Création impossible :\n" : "Titre exécutoire créé, mais PDF non enregistré :\n") + ex.Message);
            if (IdCree is not null) DialogResult = DialogResult.OK;
        }
    }

    private static void Avertir(string m)
        => MessageBox.Show(m, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private static string FormatDate(string? iso)
    {
        // Parses with the current culture and displays the date as day/month/year, with the "/"
        // replaced by that culture's date separator. Text that does not parse is shown unchanged,
        // and null is shown as "".
        if (DateTime.TryParse(iso, out var d)) return d.ToString("dd/MM/yyyy");
        return iso ?? "";
    }

    /// <summary>
    /// Normalise la date saisie dans la grille vers le format ISO yyyy-MM-dd,
    /// ou retourne la valeur par défaut si vide.
    /// </summary>
    private static string NormaliserDate(string? saisie, string defaut)
    {
        // A blank entry keeps the debt's original Echeance.
        if (string.IsNullOrWhiteSpace(saisie)) return defaut;
        // The French culture is tried first, so an entry like 03/04/… is read day first as 3
        // April. The current culture is the next attempt, and text neither can parse is stored
        // exactly as typed.
        if (DateTime.TryParse(saisie, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
            System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd");
        if (DateTime.TryParse(saisie, out var d2))
            return d2.ToString("yyyy-MM-dd");
        return saisie;
    }

    /// <summary>
    /// Wraps an Eleve so the ListBox can display ToString's text while ChoisirEleve recovers the
    /// Eleve through SelectedItem.
    /// </summary>
    private sealed class EleveItem
    {
        public Eleve Eleve { get; }
        public EleveItem(Eleve e) => Eleve = e;
        public override string ToString()
        {
            // Each result line shows the full name, the number of responsibles and the student's
            // formatted unpaid total.
            string mt = Montant.Formater(Eleve.TotalImpaye);
            return $"{Eleve.NomComplet}  —  {Eleve.NbResponsables} resp.  —  {mt}";
        }
    }
}

/*
 * Collects a manual entry of an enforceable title for one student: issue date, a year-span label,
 * one or two joint debtors and a free-text grid of claims. The constructor builds the layout and
 * sets defaults. The grid's edit events keep a running total label up to date. The generate button
 * runs Creer, which checks the input, copies the active establishment's details and the entered
 * values into a Titre, saves it through TitreService, then reloads it and writes its PDF. IdCree
 * and DialogResult tell the caller whether a title was saved, including when only the PDF step
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ScolarTE.Services;

namespace ScolarTE.Forms;

/// <summary>
/// Saisie manuelle d'un titre exécutoire avec 1 ou 2 débiteurs solidaires.
/// </summary>
internal sealed class TitreManuelForm : Form
{
    /// <summary>
    /// Set from TitreService.Creer's result right after the save and before the PDF step, so a
    /// non-null value means a title exists even if Creer later fails; the catch block in Creer
    /// relies on this to choose its message and result.
    /// </summary>
    public long? IdCree { get; private set; }

    private readonly TextBox _eleveNom = Ui.Input();
    private readonly TextBox _elevePrenom = Ui.Input();
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short };
    private readonly TextBox _exercice = Ui.Input();

    /// <summary>
    /// One set of text boxes per debtor card; _d2's boxes are editable only while _ck2 is checked,
    /// see MajEtatD2.
    /// </summary>
    private readonly DebChamps _d1 = new();
    private readonly DebChamps _d2 = new();
    private readonly CheckBox _ck2 = new()
    {
        Text = "Ajouter un second débiteur solidaire",
        AutoSize = true,
        Font = new Font("Segoe UI", 9),
        ForeColor = Ui.Texte,
    };
    private Panel? _panD2Container;

    /// <summary>
    /// Columns are looked up by name ("Nature", "Numero", "Date", "Mt") in both RecalculerTotal and
    /// Creer, so renaming a column in BuildPanelCreances requires changing both readers.
    /// </summary>
    private readonly DataGridView _creances = Ui.Grid();
    private readonly Label _total = new()
    {
        Font = new Font("Segoe UI", 13, FontStyle.Bold),
        AutoSize = true,
        ForeColor = Ui.Accent,
    };

    public TitreManuelForm()
    {
        Text = "ScolarTE — Nouveau TE (saisie manuelle)";
        if (Ui.AppIcon is not null) Icon = Ui.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1080, 800);
        MinimumSize = new Size(1000, 700);
        BackColor = Color.FromArgb(251, 251, 252);
        Font = new Font("Segoe UI", 9);
        Padding = new Padding(20, 16, 20, 16);

        // Ordre d'ajout : corps rempli en premier puis entête/bas calés aux
        // bords (Fill le dernier).
        Controls.Add(BuildCorps());
        Controls.Add(BuildBas());
        Controls.Add(BuildEntete());

        _date.Value = DateTime.Today;
        _exercice.Text = ExerciceCourant();
        _ck2.CheckedChanged += (_, _) => MajEtatD2();
        // CheckedChanged only fires when the value actually changes, and a new CheckBox starts
        // unchecked, so this assignment raises nothing; the explicit call below is what disables
        // the second debtor's fields on opening.
        _ck2.Checked = false;
        MajEtatD2();
    }

    /// <summary>
    /// Unchecking clears the second debtor's boxes as well as disabling them, so re-checking starts
    /// from empty fields rather than restoring earlier text.
    /// </summary>
    private void MajEtatD2()
    {
        bool actif = _ck2.Checked;
        _d2.Nom.Enabled = actif;
        _d2.Prenom.Enabled = actif;
        _d2.Adresse.Enabled = actif;
        if (!actif)
        {
            _d2.Nom.Clear();
            _d2.Prenom.Clear();
            _d2.Adresse.Clear();
        }
    }

    private static Panel BuildEntete()
    {
        var bandeau = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = Color.FromArgb(251, 251, 252),
        };
        var titre = Ui.TitleLabel("Nouveau TE — Saisie manuelle");
        titre.Location = new Point(0, 0);
        var sous = new Label
        {
            Text = "Saisissez les données librement, sans passer par l'annuaire Op@le.",
            ForeColor = Ui.Muted,
            Location = new Point(0, 34),
            AutoSize = true,
        };
        bandeau.Controls.Add(titre);
        bandeau.Controls.Add(sous);
        return bandeau;
    }

    private Panel BuildBas()
    {
        Panel p = new()
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Color.FromArgb(251, 251, 252),
        };
        Button btnAn = Ui.SecondaryButton("Annuler");
        btnAn.Size = new Size(110, 34);
        btnAn.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Button btnOk = Ui.SuccessButton("Générer le titre exécutoire");
        btnOk.Size = new Size(240, 34);
        btnOk.Click += (_, _) => Creer();

        p.Controls.Add(btnAn);
        p.Controls.Add(btnOk);
        void PlacerBoutons()
        {
            int top = 12;
            // Right-aligns the generate button and puts Cancel 8 px to its left; with a 1040 px
            // wide panel, generate sits at x=800 and Cancel at 800-110-8=682, and Math.Max keeps
            // both at x≥0 when the panel is narrower than the buttons.
            btnOk.Location = new Point(Math.Max(0, p.Width - btnOk.Width), top);
            btnAn.Location = new Point(Math.Max(0, btnOk.Left - btnAn.Width - 8), top);
        }
        PlacerBoutons();
        // The first placement runs before the panel is docked into the form, so its width is not
        // final yet; this handler moves the buttons once docking gives the panel its real width
        // and again on every form resize.
        p.Resize += (_, _) => PlacerBoutons();
        return p;
    }

    /// <summary>
    /// WinForms docks the children from the end of the Controls collection backwards, so the
    /// student panel, added last, takes the top edge first; below it come dates, debtors and the
    /// grid caption, the total sits at the bottom, and the grid, added first, fills what remains.
    /// </summary>
    private Panel BuildCorps()
    {
        return new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(251, 251, 252),
            Controls =
            {
                BuildPanelCreances(),
                BuildPanelTotal(),
                BuildLabelCreances(),
                BuildPanelDebiteurs(),
                BuildPanelInfo(),
                BuildPanelEleve(),
            },
        };
    }

    private Panel BuildPanelEleve()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(251, 251, 252) };
        // The asterisk matches the only check Creer makes on this panel: the student's last name
        // must not be blank, while the first name may be.
        var lNom = Ui.FieldLabel("Nom de l'élève *");
        lNom.Location = new Point(0, 0);
        p.Controls.Add(lNom);
        _eleveNom.SetBounds(0, 20, 280, 26);
        p.Controls.Add(_eleveNom);

        var lPre = Ui.FieldLabel("Prénom de l'élève");
        lPre.Location = new Point(292, 0);
        p.Controls.Add(lPre);
        _elevePrenom.SetBounds(292, 20, 280, 26);
        p.Controls.Add(_elevePrenom);
        return p;
    }

    private Panel BuildPanelInfo()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(251, 251, 252) };
        var lDate = Ui.FieldLabel("Date d'émission du titre exécutoire");
        lDate.Location = new Point(0, 0);
        p.Controls.Add(lDate);
        _date.SetBounds(0, 20, 200, 26);
        _date.Font = new Font("Segoe UI", 9.5f);
        p.Controls.Add(_date);

        var lEx = Ui.FieldLabel("Exercice d'origine");
        lEx.Location = new Point(212, 0);
        p.Controls.Add(lEx);
        _exercice.SetBounds(212, 20, 180, 26);
        p.Controls.Add(_exercice);
        return p;
    }

    private Panel BuildPanelDebiteurs()
    {
        // Two equal 50% columns hold the debtor cards; the 196 px height has to fit the taller
        // optional card, whose address box ends at y=154 before padding.
        var p = new Panel { Dock = DockStyle.Top, Height = 196, BackColor = Color.FromArgb(251, 251, 252) };
        var grille = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(251, 251, 252),
            ColumnCount = 2,
            RowCount = 1,
        };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        var deb1 = BuildDebCard("Débiteur solidaire 1 (obligatoire)", _d1, false);
        deb1.Margin = new Padding(0, 0, 6, 0);
        grille.Controls.Add(deb1, 0, 0);

        _panD2Container = BuildDebCard("Débiteur solidaire 2", _d2, true);
        _panD2Container.Margin = new Padding(6, 0, 0, 0);
        grille.Controls.Add(_panD2Container, 1, 0);

        p.Controls.Add(grille);
        return p;
    }

    /// <summary>
    /// When optionnel is true the form-wide _ck2 is added to this card; a control has a single
    /// parent, so only one card may be built with true or the checkbox would move to the last one.
    /// </summary>
    private Panel BuildDebCard(string titre, DebChamps d, bool optionnel)
    {
        var carte = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(10),
        };
        var titreLbl = new Label
        {
            Text = titre,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(0, 0),
            AutoSize = true,
        };
        carte.Controls.Add(titreLbl);

        if (optionnel)
        {
            _ck2.Location = new Point(0, 20);
            carte.Controls.Add(_ck2);
        }

        // Décalage Y appliqué à chaque carte. En-tête (titre + case à cocher
        // de la D2) : le bloc Nom/Prénom démarre donc 24 px plus bas en
        // version optionnelle. Prénom reste sur la MÊME ligne que Nom.
        int dy = optionnel ? 46 : 22;

        var lNom = Ui.FieldLabel("Nom");
        lNom.Location = new Point(0, dy);
        carte.Controls.Add(lNom);
        d.Nom.SetBounds(0, dy + 18, 160, 26);
        carte.Controls.Add(d.Nom);

        var lPre = Ui.FieldLabel("Prénom");
        lPre.Location = new Point(172, dy);
        carte.Controls.Add(lPre);
        d.Prenom.SetBounds(172, dy + 18, 200, 26);
        // Anchoring left and right lets the first-name and address boxes widen with the card while
        // the last-name box keeps a fixed 160 px width.
        d.Prenom.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        carte.Controls.Add(d.Prenom);

        // Moves down one field row: the optional card puts its address label at 46+54=100 and the
        // box at 118, the mandatory card at 22+54=76 and 94.
        dy += 54;
        var lAdr = Ui.FieldLabel("Adresse (1 à 3 lignes)");
        lAdr.Location = new Point(0, dy);
        carte.Controls.Add(lAdr);
        d.Adresse.SetBounds(0, dy + 18, 372, 36);
        d.Adresse.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        carte.Controls.Add(d.Adresse);
        return carte;
    }

    private Panel BuildLabelCreances()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(251, 251, 252) };
        var l = new Label
        {
            Text = "Créances (cliquez la dernière ligne pour ajouter, supprimez via le marqueur à gauche)",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Ui.Muted,
            Location = new Point(0, 8),
            AutoSize = true,
        };
        p.Controls.Add(l);
        return p;
    }

    private Panel BuildPanelTotal()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.FromArgb(251, 251, 252) };
        var lbl = new Label
        {
            Text = "Total :",
            Location = new Point(0, 10),
            AutoSize = true,
            ForeColor = Ui.Muted,
            Font = new Font("Segoe UI", 9.5f),
        };
        // The label starts at "0,00 €" because the grid has no rows yet; every later value comes
        // from Montant.Formater in RecalculerTotal.
        _total.Location = new Point(48, 6);
        _total.Text = "0,00 €";
        p.Controls.Add(lbl);
        p.Controls.Add(_total);
        return p;
    }

    private Panel BuildPanelCreances()
    {
        var p = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
        };

        _creances.Dock = DockStyle.Fill;
        _creances.ReadOnly = false;
        _creances.AllowUserToAddRows = true;
        _creances.AllowUserToDeleteRows = true;
        _creances.RowHeadersVisible = true;
        _creances.MultiSelect = false;
        // The columns are cleared before being added, so the grid never carries both the columns
        // Ui.Grid might set up and these four; all four are plain text, and amounts and dates are
        // parsed only when read.
        _creances.Columns.Clear();
        _creances.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Nature",
            HeaderText = "Nature de la créance",
            FillWeight = 240,
        });
        _creances.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Numero",
            HeaderText = "Numéro de la créance",
            FillWeight = 150,
        });
        _creances.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Date",
            HeaderText = "Date d'émission",
            FillWeight = 130,
        });
        var mt = new DataGridViewTextBoxColumn
        {
            Name = "Mt",
            HeaderText = "Montant dû (€)",
            FillWeight = 120,
        };
        mt.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        mt.DefaultCellStyle.Padding = new Padding(0, 0, 8, 0);
        _creances.Columns.Add(mt);

        // CellValueChanged fires once an edit is committed, not on each keystroke, so the total
        // updates when the user leaves a cell; RowsRemoved covers deletion through the row header,
        // and an added blank row changes nothing.
        _creances.CellValueChanged += (_, _) => RecalculerTotal();
        _creances.RowsRemoved += (_, _) => RecalculerTotal();

        p.Controls.Add(_creances);
        return p;
    }

    /// <summary>
    /// Adds up the amount column of every row except the trailing new-entry row; an empty cell is
    /// passed to Montant.DepuisTexte as an empty string instead of null.
    /// </summary>
    private void RecalculerTotal()
    {
        decimal total = 0m;
        foreach (DataGridViewRow row in _creances.Rows)
        {
            if (row.IsNewRow) continue;
            string? v = row.Cells["Mt"].Value?.ToString();
            total += Montant.DepuisTexte(v ?? "");
        }
        _total.Text = Montant.Formater(total);
    }

    // ----------------------------- Action -----------------------------

    private void Creer()
    {
        // Each check shows a warning and returns with the dialog still open, in this order: write
        // access, student name, first debtor's name, then an active establishment; nothing is
        // saved before all of them pass.
        if (!AppSession.EstRedacteur)
        {
            Avertir("Ce poste est en lecture seule.");
            return;
        }
        if (_eleveNom.Text.Trim().Length == 0)
        {
            Avertir("Le nom de l'élève est obligatoire.");
            return;
        }
        if (_d1.Nom.Text.Trim().Length == 0)
        {
            Avertir("Le nom du premier débiteur est obligatoire.");
            return;
        }

        // The pattern both rejects a null EtablissementActifId and unwraps it into etabId for the
        // load below.
        if (AppSession.EtablissementActifId is not long etabId)
        {
            Avertir("Aucun établissement actif.");
            return;
        }

        // Construire la liste des créances saisies.
        var creances = new List<(string objet, string reference, string date, decimal montant)>();
        foreach (DataGridViewRow row in _creances.Rows)
        {
            if (row.IsNewRow) continue;
            string nature = (row.Cells["Nature"].Value?.ToString() ?? "").Trim();
            string num = (row.Cells["Numero"].Value?.ToString() ?? "").Trim();
            string date = (row.Cells["Date"].Value?.ToString() ?? "").Trim();
            string mt = (row.Cells["Mt"].Value?.ToString() ?? "").Trim();
            // A row is skipped when nature, number and amount are all blank, so a row holding only
            // a date is dropped without a warning.
            if (nature.Length == 0 && num.Length == 0 && mt.Length == 0) continue;

            decimal montant = Montant.DepuisTexte(mt);
            // The first row with a zero, negative or unreadable amount stops the whole creation;
            // the message quotes the row's number, which may be blank.
            if (montant <= 0m)
            {
                Avertir($"Ligne « {num} » : le montant doit être strictement positif."); return;
            }
            // A blank nature with a filled number or amount falls back to this default label
            // rather than being rejected.
            if (nature.Length == 0) nature = "Restauration scolaire";
            creances.Add((nature, num, NormaliserDate(date), montant));
        }
        if (creances.Count == 0)
        {
            Avertir("Saisissez au moins une créance avec un montant > 0.");
            return;
        }

        // Establishment details are copied into the title at this point, so later changes to the
        // establishment do not change this title.
        var etab = EtablissementService.Charger(etabId);
        if (etab is null)
        {
            Avertir("Établissement introuvable.");
            return;
        }

        // The issue date is stored as yyyy-MM-dd text taken from the picker, and the fields this
        // form has no input for are set to empty strings.
        Titre t = new()
        {
            DateCreation = _date.Value.ToString("yyyy-MM-dd"),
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
            EleveIdTiers = "",
            EleveNom = _eleveNom.Text.Trim(),
            ElevePrenom = _elevePrenom.Text.Trim(),
            IdCreateur = AppSession.CurrentUser?.Id,
            ExerciceOrigine = _exercice.Text.Trim(),
            Imputation = "",
        };

        AjouterDebiteur(t, _d1);
        // A checked box with a blank second name quietly yields a title with a single debtor, and
        // no warning is shown.
        if (_ck2.Checked && _d2.Nom.Text.Trim().Length > 0) AjouterDebiteur(t, _d2);

        // Every claim takes the title's ExerciceOrigine as its own; no per-row value is entered.
        foreach (var cr in creances)
        {
            t.Creances.Add(new TitreCreance
            {
                Objet = cr.objet,
                Reference = cr.reference,
                DateCreance = cr.date,
                Exercice = t.ExerciceOrigine,
                Compte = "",
                Montant = cr.montant,
            });
        }

        try
        {
            // TitreService.Creer saves the title. If PDF generation fails after that, IdCree is
            // already set and the title exists: the catch closes the dialog on OK so that it is not
            // saved twice, and the record opens.
            var (id, num) = TitreService.Creer(t);
            IdCree = id;
            string dossierPdf = Path.Combine(AppSession.AppFolder, "PDF");
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // before every generation.
            Directory.CreateDirectory(dossierPdf);
            // The PDF file is named after the title's reference, so a file with the same reference
            // in this folder would be replaced.
            string cheminPdf = Path.Combine(dossierPdf, num + ".pdf");
            // The title is reloaded from storage so the PDF uses the saved record, including the
            // reference the service assigned, not the object built in this form.
            var complete = TitreService.Charger(id)!;
            TitrePdf.Generer(complete, cheminPdf);

            MessageBox.Show(
                $"Titre exécutoire {num} créé.\n\nPDF :\n{cheminPdf}",
                "ScolarTE",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // A successful run reaches here only after both the save and the PDF write; the result
            // is OK in that case and in the save-then-PDF-failure case handled in the catch.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. Before the save, the dialog stays open so the
            // user can correct the entry and try again.
            Avertir((IdCree is null ? "Création impossible :\n" : "Titre exécutoire créé, mais PDF non enregistré :\n") + ex.Message);
            if (IdCree is not null) DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// All three address parts, the postcode and the town come from the same multi-line box; for
    /// the lines "A", "B" and "12345 C" this gives Adresse1 "A", Adresse2 "B", Adresse3 "",
    /// CodePostal "12345" and Ville "C".
    /// </summary>
    private static void AjouterDebiteur(Titre t, DebChamps d)
    {
        var adr = SplitAdresse(d.Adresse.Text);
        t.Debiteurs.Add(new TitreDebiteur
        {
            IdTiers = "",
            Nom = d.Nom.Text.Trim(),
            Prenom = d.Prenom.Text.Trim(),
            Adresse1 = adr.a1,
            Adresse2 = adr.a2,
            Adresse3 = adr.a3,
            CodePostal = ExtraireCp(d.Adresse.Text),
            Ville = ExtraireVille(d.Adresse.Text),
        });
    }

    /// <summary>
    /// Sépare les lignes d'une saisie d'adresse multi-lignes en (a1,a2,a3), en
    /// EXCLUANT la dernière ligne si elle est au format "CP VILLE", le code
    /// postal et la ville étant renseignés à part.
    /// </summary>
    private static (string a1, string a2, string a3) SplitAdresse(string? brut)
    {
        // Blank and whitespace-only lines are dropped before counting, so empty lines between
        // address lines do not take an address slot.
        var lignes = (brut ?? "")
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToArray();
        int n = lignes.Length;
        // Only the last remaining line is checked; if it is not in postcode-town form it stays as
        // a street line, and the postcode and town end up empty.
        if (n > 0 && EstCpVille(lignes[^1])) n--;
        // At most three street lines are kept; with four street lines and a postcode line, n is 4
        // and the fourth street line is dropped.
        return (n > 0 ? lignes[0] : "",
                n > 1 ? lignes[1] : "",
                n > 2 ? lignes[2] : "");
    }

    private static string ExtraireCp(string brut)
    {
        var lignes = brut
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lignes.Length == 0) return "";
        var last = lignes[^1].Trim();
        // Needs exactly the first five characters to be digits followed by whitespace, so a last
        // line holding only "12345" gives no postcode.
        var m = Regex.Match(last, @"^(\d{5})\s");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string ExtraireVille(string brut)
    {
        var lignes = brut
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lignes.Length == 0) return "";
        var last = lignes[^1].Trim();
        // Same shape as EstCpVille, so whenever SplitAdresse removes the last line as postcode and
        // town, this match succeeds and the town is recovered here.
        var m = Regex.Match(last, @"^\d{5}\s+(.+)$");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Requires five digits, at least one whitespace and then a non-space character, so "12345 "
    /// alone, once trimmed, does not count.
    /// </summary>
    private static bool EstCpVille(string ligne) =>
        Regex.IsMatch(ligne.Trim(), @"^\d{5}\s+\S");

    private static string NormaliserDate(string saisie)
    {
        if (string.IsNullOrWhiteSpace(saisie)) return "";
        // Tries French day/month/year order first so that ambiguous numeric entries are read
        // day-first, then falls back to the machine's current culture.
        if (DateTime.TryParse(saisie, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
                System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd");
        if (DateTime.TryParse(saisie, out d))
            return d.ToString("yyyy-MM-dd");
        // Unreadable text is passed through unchanged, so DateCreance may hold a value not in
        // yyyy-MM-dd form.
        return saisie;     // on garde la saisie telle quelle si on ne sait pas parser
    }

    private static string ExerciceCourant()
    {
        var t = DateTime.Today;
        // The span starts in September: in October of year Y this gives "Y-(Y+1)", while in March
        // of year Y it gives "(Y-1)-Y".
        int anneeDebut = t.Month >= 9 ? t.Year : t.Year - 1;
        return $"{anneeDebut}-{anneeDebut + 1}";
    }

    /// <summary>
    /// A modal warning box; every validation failure in Creer and both failure messages in its
    /// catch go through this method.
    /// </summary>
    private static void Avertir(string m) =>
        MessageBox.Show(m, "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Groups one debtor's inputs; Adresse is multiline, so each Enter adds a line that
    /// SplitAdresse, ExtraireCp and ExtraireVille split on carriage-return and line-feed
    /// characters.
    /// </summary>
    private sealed class DebChamps
    {
        public TextBox Nom { get; } = Ui.Input();
        public TextBox Prenom { get; } = Ui.Input();
        public TextBox Adresse { get; } = new()
        {
            Multiline = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f),
            ScrollBars = ScrollBars.Vertical,
        };
    }
}

/*
 * Edits one Etablissement in a tabbed dialog. The constructor takes an existing record, or null to
 * create one, and builds four tab pages of labelled text boxes. Garnir then copies the record's
 * values into those boxes once. Valider requires a non-blank Intitulé, writes every trimmed box
 * back onto the same record object and passes it to EtablissementService.Enregistrer. The dialog
 * closes with DialogResult.OK only when that call returns; if it throws, the message is shown and
 * the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ScolarTE.Services;

namespace ScolarTE.Forms
{
    /// <summary>Création / modification d'un établissement — coordonnées, direction, recouvrement
    /// et moyens de règlement (les blocs d'impression des titres PDF).</summary>
    internal sealed class EtablissementEditForm : Form
    {
        /// <summary>
        /// The record being edited. When an existing instance is passed in, that same caller-owned
        /// object is modified in place by Valider.
        /// </summary>
        private readonly Etablissement _e;
        /// <summary>
        /// True only when the constructor received null. It picks the window title and decides
        /// whether Garnir may fill empty fields with default wording.
        /// </summary>
        private readonly bool _creation;

        /// <summary>
        /// Every input is created in its field initializer, before the constructor body runs, so
        /// the tab builders, Garnir and Valider all work on these same instances.
        /// </summary>
        private readonly TextBox _intitule = Ui.Input();
        private readonly TextBox _numeroOpale = Ui.Input();
        private readonly TextBox _adresse = Ui.Input();
        private readonly TextBox _cp = Ui.Input();
        private readonly TextBox _commune = Ui.Input();
        private readonly TextBox _tel = Ui.Input();
        private readonly TextBox _email = Ui.Input();
        private readonly CheckBox _actif = new CheckBox { Text = "Établissement actif", Font = new Font("Segoe UI", 9f) };

        private readonly TextBox _ordNom = Ui.Input();
        private readonly TextBox _ordFonction = Ui.Input();
        private readonly TextBox _cpNom = Ui.Input();
        private readonly TextBox _cpFonction = Ui.Input();
        private readonly TextBox _lieuSign = Ui.Input();

        private readonly TextBox _recNom = Ui.Input();
        private readonly TextBox _recService = Ui.Input();
        private readonly TextBox _recAdresse = Ui.Input();
        private readonly TextBox _recCp = Ui.Input();
        private readonly TextBox _recCommune = Ui.Input();
        private readonly TextBox _recTel = Ui.Input();
        private readonly TextBox _recEmail = Ui.Input();

        private readonly TextBox _regOrdre = Ui.Input();
        private readonly TextBox _regIntitule = Ui.Input();
        private readonly TextBox _regIban = Ui.Input();
        private readonly TextBox _regBic = Ui.Input();
        private readonly TextBox _regCaisse = Ui.Input();

        public EtablissementEditForm(Etablissement e)
        {
            // A null argument means creation; the fresh record starts with Actif set, so the
            // checkbox opens checked.
            _creation = e == null;
            _e = e ?? new Etablissement { Actif = true };

            Text = "ScolarTE — " + (_creation ? "Nouvel établissement" : "Modifier l'établissement");
            var icon = Ui.AppIcon;
            if (icon != null) Icon = icon;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(720, 600);

            // Anchored on all four sides so the tabs grow with the window, while both buttons
            // below are anchored bottom-right and stay at the corner.
            var tabs = new TabControl { Location = new Point(16, 16), Size = new Size(688, 510),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Segoe UI", 9f) };
            // The order of these calls is the order of the tabs the user sees.
            tabs.TabPages.Add(OngletCoordonnees());
            tabs.TabPages.Add(OngletSignataires());
            tabs.TabPages.Add(OngletRecouvrement());
            tabs.TabPages.Add(OngletReglement());
            Controls.Add(tabs);

            var ok = Ui.PrimaryButton("Enregistrer");
            ok.SetBounds(484, 540, 110, 32);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Clicking only runs Valider; the form closes from inside Valider and only after a
            // successful save.
            ok.Click += (_, _) => Valider();
            Controls.Add(ok);

            var cancel = Ui.SecondaryButton("Annuler");
            cancel.SetBounds(600, 540, 100, 32);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            // Pressing Enter triggers the same click, so it goes through the same validation.
            AcceptButton = ok;

            // Runs after all tabs are built, so every box already has its final position when it
            // is filled.
            Garnir();
        }

        private TabPage OngletCoordonnees()
        {
            var t = new TabPage("Coordonnées") { BackColor = Color.White };
            // y is the top of the next caption; each Champ call returns it moved down by 58
            // pixels.
            int y = 18;
            y = Champ(t, "Intitulé *", _intitule, y);
            y = Champ(t, "Numéro RNE", _numeroOpale, y);
            y = Champ(t, "Adresse", _adresse, y);
            y = Champ(t, "Code postal", _cp, y, 200);
            y = Champ(t, "Commune", _commune, y);
            y = Champ(t, "Téléphone", _tel, y, 240);
            y = Champ(t, "Courriel", _email, y);
            // After seven fields y is 18 + 7 × 58 = 424, so the checkbox sits at 428, just below
            // the last box.
            _actif.SetBounds(28, y + 4, 240, 22);
            t.Controls.Add(_actif);
            return t;
        }

        private TabPage OngletSignataires()
        {
            var t = new TabPage("Signataires") { BackColor = Color.White };
            int y = 18;
            var aide = new Label { Text = "L'ordonnateur (chef d'établissement) signe à gauche du titre. "
                + "Le comptable public signe à droite.", ForeColor = Ui.Muted,
                Location = new Point(28, y), Size = new Size(620, 32) };
            // The 32-pixel help label plus an 8-pixel gap moves the first field down to y = 58.
            t.Controls.Add(aide); y += 40;
            y = Champ(t, "Ordonnateur — nom complet", _ordNom, y);
            y = Champ(t, "Ordonnateur — fonction", _ordFonction, y);
            y = Champ(t, "Comptable public — nom complet", _cpNom, y);
            y = Champ(t, "Comptable public — fonction", _cpFonction, y);
            y = Champ(t, "Lieu de signature (« Fait à … »)", _lieuSign, y);
            return t;
        }

        private TabPage OngletRecouvrement()
        {
            var t = new TabPage("Recouvrement") { BackColor = Color.White };
            int y = 18;
            var aide = new Label { Text = "Bloc affiché en bas à gauche du titre — coordonnées du comptable "
                + "chargé du recouvrement.", ForeColor = Ui.Muted, Location = new Point(28, y), Size = new Size(620, 32) };
            t.Controls.Add(aide); y += 40;
            y = Champ(t, "Intitulé établissement", _recNom, y);
            y = Champ(t, "Intitulé du service", _recService, y);
            y = Champ(t, "Adresse", _recAdresse, y);
            y = Champ(t, "Code postal", _recCp, y, 200);
            y = Champ(t, "Commune", _recCommune, y);
            y = Champ(t, "Téléphone", _recTel, y, 240);
            y = Champ(t, "Courriel", _recEmail, y);
            return t;
        }

        private TabPage OngletReglement()
        {
            var t = new TabPage("Moyens de règlement") { BackColor = Color.White };
            int y = 18;
            var aide = new Label { Text = "Bloc affiché en bas à droite du titre — chèque / virement / espèces.",
                ForeColor = Ui.Muted, Location = new Point(28, y), Size = new Size(620, 32) };
            t.Controls.Add(aide); y += 40;
            y = Champ(t, "Ordre du chèque", _regOrdre, y);
            y = Champ(t, "Intitulé du compte du Trésor", _regIntitule, y);
            y = Champ(t, "IBAN", _regIban, y);
            y = Champ(t, "BIC", _regBic, y, 240);
            y = Champ(t, "Précision sur la caisse (espèces)", _regCaisse, y);
            return t;
        }

        /// <summary>
        /// Adds a grey caption at (28, y) and places the box 18 pixels below it, 26 high and
        /// largeur wide (520 by default). It returns y + 58: the box ends at y + 44, which leaves a
        /// 14-pixel gap before the next caption. For example, starting at 18 gives captions at 18,
        /// 76 and 134.
        /// </summary>
        private static int Champ(Control parent, string label, TextBox box, int y, int largeur = 520)
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(28, y),
                AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
            box.SetBounds(28, y + 18, largeur, 26);
            parent.Controls.Add(box);
            return y + 58;
        }

        private void Garnir()
        {
            _intitule.Text = _e.Intitule;
            _numeroOpale.Text = _e.NumeroOpale;
            _adresse.Text = _e.Adresse;
            _cp.Text = _e.CodePostal;
            _commune.Text = _e.Commune;
            _tel.Text = _e.Telephone;
            _email.Text = _e.Email;
            _actif.Checked = _e.Actif;
            _ordNom.Text = _e.OrdNom;
            // A default is shown only when creating and the stored value is null or empty. An
            // existing record with a blank value keeps it blank, so editing never adds wording the
            // user removed.
            _ordFonction.Text = string.IsNullOrEmpty(_e.OrdFonction) && _creation ? "Proviseur" : _e.OrdFonction;
            _cpNom.Text = _e.CpNom;
            _cpFonction.Text = string.IsNullOrEmpty(_e.CpFonction) && _creation ? "Agent comptable" : _e.CpFonction;
            _lieuSign.Text = _e.LieuSignature;
            _recNom.Text = _e.RecNom;
            _recService.Text = string.IsNullOrEmpty(_e.RecService) && _creation ? "Agence comptable" : _e.RecService;
            _recAdresse.Text = _e.RecAdresse;
            _recCp.Text = _e.RecCodePostal;
            _recCommune.Text = _e.RecCommune;
            _recTel.Text = _e.RecTelephone;
            _recEmail.Text = _e.RecEmail;
            _regOrdre.Text = string.IsNullOrEmpty(_e.RegOrdreCheque) && _creation ? "Agent comptable" : _e.RegOrdreCheque;
            _regIntitule.Text = _e.RegIntituleCompte;
            _regIban.Text = _e.RegIban;
            // The same rule applies here: the literal is proposed only for a new record whose BIC
            // is still empty.
            _regBic.Text = string.IsNullOrEmpty(_e.RegBic) && _creation ? "TRPUFRP1" : _e.RegBic;
            _regCaisse.Text = string.IsNullOrEmpty(_e.RegCaisse) && _creation
                ? "à la caisse de l'établissement ou de l'agence comptable." : _e.RegCaisse;
        }

        private void Valider()
        {
            // The text is checked after trimming, so a box holding only spaces is rejected.
            // Returning here leaves the dialog open and writes nothing to the record.
            if (_intitule.Text.Trim().Length == 0)
            { MessageBox.Show("L'intitulé est obligatoire.", "ScolarTE", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Every value is trimmed before it is stored, so an empty box is saved as an empty
            // string.
            _e.Intitule = _intitule.Text.Trim(); _e.NumeroOpale = _numeroOpale.Text.Trim();
            _e.Adresse = _adresse.Text.Trim(); _e.CodePostal = _cp.Text.Trim();
            _e.Commune = _commune.Text.Trim(); _e.Telephone = _tel.Text.Trim(); _e.Email = _email.Text.Trim();
            _e.Actif = _actif.Checked;
            _e.OrdNom = _ordNom.Text.Trim(); _e.OrdFonction = _ordFonction.Text.Trim();
            _e.CpNom = _cpNom.Text.Trim(); _e.CpFonction = _cpFonction.Text.Trim();
            _e.LieuSignature = _lieuSign.Text.Trim();
            _e.RecNom = _recNom.Text.Trim(); _e.RecService = _recService.Text.Trim();
            _e.RecAdresse = _recAdresse.Text.Trim(); _e.RecCodePostal = _recCp.Text.Trim();
            _e.RecCommune = _recCommune.Text.Trim(); _e.RecTelephone = _recTel.Text.Trim();
            _e.RecEmail = _recEmail.Text.Trim();
            _e.RegOrdreCheque = _regOrdre.Text.Trim(); _e.RegIntituleCompte = _regIntitule.Text.Trim();
            _e.RegIban = _regIban.Text.Trim(); _e.RegBic = _regBic.Text.Trim(); _e.RegCaisse = _regCaisse.Text.Trim();
            try
            {
                // The service's return value is written to Id, so after saving a new record the
                // object carries the identifier the service gave it.
                _e.Id = EtablissementService.Enregistrer(_e);
                // Setting DialogResult before Close lets the caller of ShowDialog tell a save
                // apart from a cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            { MessageBox.Show("Enregistrement impossible :\n" + ex.Message, "ScolarTE",
                MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}

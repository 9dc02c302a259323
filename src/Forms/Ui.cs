/*
 * Supplies shared colours and factory methods so the WinForms windows share one look: blue primary
 * buttons, grey-bordered secondary buttons, white cards and read-only grids. Each factory returns
 * a new control with no parent, which the caller adds to a form. Champ is the exception: it adds
 * both the label and the control to the given parent itself. AppIcon looks for the embedded icon
 * once and caches the result, including a null result. OuvrirFichier opens a file with its default
 * application, calling xdg-open on Unix and using the shell elsewhere.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using ScolarTE.Data;

namespace ScolarTE.Forms;

/// <summary>
/// Constantes visuelles (basées sur la maquette HTML) + helpers de construction de contrôles,
/// pour que toutes les fenêtres aient le même look (carte blanche sur fond gris clair,
/// bouton primaire bleu, etc.).
/// </summary>
internal static class Ui
{
    /// <summary>
    /// PrimaryButton uses Accent as its background and AccentHover as its mouse-over colour.
    /// </summary>
    public static readonly Color Accent = Color.FromArgb(26, 95, 180);
    public static readonly Color AccentHover = Color.FromArgb(22, 80, 150);
    public static readonly Color Texte = Color.FromArgb(45, 48, 54);
    public static readonly Color Muted = Color.FromArgb(110, 110, 110);
    public static readonly Color Border = Color.FromArgb(228, 229, 232);
    public static readonly Color SidebarBg = Color.FromArgb(245, 246, 248);
    public static readonly Color Selection = Color.FromArgb(227, 236, 247);
    public static readonly Color Vert = Color.FromArgb(30, 125, 52);
    public static readonly Color Ambre = Color.FromArgb(185, 121, 31);

    private static Icon? _appIcon;
    /// <summary>
    /// A separate flag is kept so that an icon that is absent is not searched for again on every
    /// access.
    /// </summary>
    private static bool _appIconCharge;

    /// <summary>
    /// Icône applicative intégrée à l'exécutable (première ressource .ico trouvée).
    /// </summary>
    public static Icon? AppIcon
    {
        get
        {
            if (!_appIconCharge)
            {
                // The flag is set before loading, so if loading throws, later calls return null
                // without trying again.
                _appIconCharge = true;
                Assembly asm = typeof(Ui).Assembly;
                // This takes the first manifest resource whose name ends in .ico, in any letter
                // case; any further .ico resources are ignored.
                string? nom = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
                if (nom != null)
                {
                    using Stream? flux = asm.GetManifestResourceStream(nom);
                    if (flux != null)
                    {
                        _appIcon = new Icon(flux);
                    }
                }
            }
            return _appIcon;
        }
    }

    /// <summary>
    /// Ouvre un fichier avec le lecteur par défaut. Sous Mono (6.8), l'ouverture par le shell d'un
    /// fichier non exécutable ne passe jamais la main à xdg-open : hors Windows, il est appelé directement.
    /// </summary>
    public static void OuvrirFichier(string chemin)
    {
        // On Unix the path is wrapped in double quotes so spaces stay in one xdg-open argument;
        // elsewhere, UseShellExecute lets the shell pick the associated application. The started
        // process is neither awaited nor kept.
        System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + chemin + "\"") { UseShellExecute = false }
            : new System.Diagnostics.ProcessStartInfo(chemin) { UseShellExecute = true });
    }

    public static Button PrimaryButton(string text)
    {
        Button b = new() { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f), Height = 32 };
        // A border size of zero leaves the flat button as a plain coloured block.
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = AccentHover;
        return b;
    }

    public static Button SecondaryButton(string text)
    {
        Button b = new() { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Texte, Font = new Font("Segoe UI", 9.5f), Height = 32 };
        b.FlatAppearance.BorderColor = Color.FromArgb(196, 198, 203);
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 241, 243);
        return b;
    }

    public static Button SuccessButton(string text)
    {
        // Only the colours are replaced, so the font and 32 px height stay the same as a primary
        // button.
        Button b = PrimaryButton(text);
        b.BackColor = Vert;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(24, 100, 40);
        return b;
    }

    public static Label FieldLabel(string text)
        => new() { Text = text, AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9f) };

    public static Label TitleLabel(string text)
        => new() { Text = text, AutoSize = true, ForeColor = Texte, Font = new Font("Segoe UI", 15f, FontStyle.Bold) };

    public static TextBox Input()
        => new() { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };

    /// <summary>Un libellé de champ et, 20 px plus bas, son contrôle, posés sur parent.</summary>
    public static void Champ(Control parent, string libelle, Control box, int x, int y, int largeur)
    {
        Label l = FieldLabel(libelle);
        l.Location = new Point(x, y);
        parent.Controls.Add(l);
        // For example, y = 10 puts the label at 10 and the control from 30 to 56, so the next
        // field needs a y of at least 56 to avoid overlapping.
        box.SetBounds(x, y + 20, largeur, 26);
        parent.Controls.Add(box);
    }

    /// <summary>
    /// Header colours only take effect because EnableHeadersVisualStyles is false. The grid is
    /// read-only and selects one full row at a time.
    /// </summary>
    public static DataGridView Grid()
        => new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            EnableHeadersVisualStyles = false,
            Font = new Font("Segoe UI", 9f),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 34,
            GridColor = Color.FromArgb(235, 236, 238),
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Color.FromArgb(244, 245, 247),
                ForeColor = Color.FromArgb(84, 87, 92),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Padding = new Padding(6, 0, 0, 0),
            },
            DefaultCellStyle =
            {
                Padding = new Padding(6, 0, 0, 0),
                SelectionBackColor = Selection,
                SelectionForeColor = Texte,
            },
            RowTemplate = { Height = 30 },
        };

    public static Panel Card()
    {
        Panel p = new()
        {
            BackColor = Color.White,
            Padding = new Padding(16, 14, 16, 14),
        };
        // The border is redrawn on every Paint, so it follows any resize of the panel.
        p.Paint += (_, e) =>
        {
            using Pen stylo = new(Border);
            // DrawRectangle covers width + 1 pixels, so the size minus one keeps the right and
            // bottom edges visible.
            e.Graphics.DrawRectangle(stylo, 0, 0, p.Width - 1, p.Height - 1);
        };
        return p;
    }
}

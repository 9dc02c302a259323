/*
 * Renders a Titre as a single A4 PDF page with PdfSharp. PoliceResolver serves every font request
 * from the Arial files in the Windows fonts folder, and the static constructor of TitrePdf
 * installs it only when no resolver is registered yet. Generer opens the document and page, then
 * DessinerPage lays the sections out from top to bottom. A y cursor flows through the layout, with
 * most helpers returning it advanced past what they drew. The recovery, payment and footer blocks
 * sit at fixed heights instead, and nothing ever starts a second page.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ScolarTE.Services;

/// <summary>
/// Résolveur de polices pour le titre exécutoire en PDF : toutes les demandes
/// sont servies par la famille Arial, lue dans le dossier des polices de Windows.
/// </summary>
internal sealed class PoliceResolver : IFontResolver
{
    /// <summary>
    /// Static cache keyed by face name, so each TTF file is read from disk at most once per
    /// process, whichever resolver instance asks.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new();

    /// <summary>La MÊME famille pour toutes les demandes, quel que soit le nom demandé.</summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Only the bold and italic flags choose the face; familyName is ignored. For example,
        // F(9.5, gras: true) leads here with (true, false) and gets "arialbd", while bold plus
        // italic falls through to the default arm "arialbi".
        var nom = (bold, italic) switch
        {
            (false, false) => "arial",
            (true,  false) => "arialbd",
            (false, true)  => "ariali",
            _              => "arialbi",
        };
        // The face name returned here is the key PdfSharp later passes to GetFont, which appends
        // ".ttf" to it.
        return new FontResolverInfo(nom);
    }

    public byte[] GetFont(string faceName)
    {
        // Cache hit: returns the same byte array that was stored on the first read.
        if (Cache.TryGetValue(faceName, out var octets)) return octets;

        var fichier = faceName + ".ttf";
        // File.ReadAllBytes throws if the file is absent from the fonts folder, and the exception
        // propagates out of the drawing call that first needed that face.
        octets = File.ReadAllBytes(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fichier));
        Cache[faceName] = octets;
        return octets;
    }
}

/// <summary>
/// Le titre exécutoire en PDF, signé par l'ordonnateur et le comptable public.
/// </summary>
internal static class TitrePdf
{
    // format A4 : 595.28 x 841.89 pt, marges de 42 pt
    private const double PageL = 595.28, PageH = 841.89;
    private const double Marge = 42;
    /// <summary>
    /// X1 = 595.28 − 42 = 553.28, which is the right edge every right-aligned text and full-width
    /// line uses.
    /// </summary>
    private const double X0 = Marge, X1 = PageL - Marge;
    private const double Largeur = X1 - X0;     // 511,28

    /// <summary>
    /// Pens and brush are created once and shared by every drawing call.
    /// </summary>
    private static readonly XPen TraitNoir = new(XColors.Black, 0.8);
    private static readonly XPen TraitFin = new(XColor.FromArgb(140, 140, 140), 0.5);
    private static readonly XSolidBrush GrisFond = new(XColor.FromArgb(240, 240, 240));
    /// <summary>
    /// fr-FR culture used only by Nombre for amounts.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Runs before the first use of TitrePdf, so a resolver is in place before F creates any XFont;
    /// the null check leaves a resolver installed elsewhere untouched.
    /// </summary>
    static TitrePdf()
    {
        if (GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new PoliceResolver();
    }

    /// <summary>
    /// All content goes on one page; nothing in the layout adds a page, whatever the number of
    /// débiteurs or créances.
    /// </summary>
    public static void Generer(Titre t, string chemin)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Titre exécutoire — " + t.Reference;

        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using var g = XGraphics.FromPdfPage(page);

        // Drawing must finish before Save, because Save writes the page content as it stands at
        // that moment.
        DessinerPage(g, t);
        doc.Save(chemin);
    }

    // --------------------------------------------------------- page ---

    private static void DessinerPage(XGraphics g, Titre t)
    {
        // Running vertical cursor in points from the top of the page, advanced section by section.
        var y = Marge;

        // 1) deux cadres d'identification côte à côte : établissement / débiteur
        const double wEtab = 240;
        const double ecartDeb = 12;
        // 511.28 − 240 − 12 = 259.28 pt for the débiteur box.
        const double wDeb = Largeur - wEtab - ecartDeb;
        var yGauche = BoiteAvecTitre(g, X0, y, wEtab, "ÉTABLISSEMENT PUBLIC", LignesEtab(t));
        var yDroite = BoiteAvecTitre(g, X0 + wEtab + ecartDeb, y, wDeb, "NOM ET ADRESSE DU DÉBITEUR",
                                     LignesDebiteurs(t));
        // The taller of the two boxes decides where the banner starts, so a long list of débiteurs
        // pushes everything below it down.
        y = Math.Max(yGauche, yDroite) + 18;

        // 2) bandeau titre
        Centre(g, X0, Largeur, y, "TITRE EXÉCUTOIRE",
               F(16, gras: true, souligne: true));
        // The value returned by Centre (y + 15) is ignored; the cursor is advanced by a fixed 22
        // pt instead.
        y += 22;
        Centre(g, X0, Largeur, y, "valant avis avant poursuites", F(11, italique: true));
        y += 22;

        // 3) références légales
        var police9 = F(9);
        // CentreSimple returns y + 12, and the + 1 gives a 13 pt pitch between the three legal
        // lines.
        y = CentreSimple(g, X0, Largeur, y,
                         "Le présent titre est exécutoire en application de l'article L252A du livre des procédures fiscales,", police9) + 1;
        y = CentreSimple(g, X0, Largeur, y,
                         "pris, émis et rendu exécutoire conformément aux dispositions de l'article R421-68 du code de l'éducation", police9) + 1;
        y = CentreSimple(g, X0, Largeur, y,
                         "et des articles R2342-4 et D3342-11 du code général des collectivités territoriales.", police9);
        y += 12;

        // 4) tableau de référence (22 pt + 20 pt)
        y = TableauReference(g, y, t);
        y += 10;

        // 5) alinéa introductif centré
        var police95i = F(9.5, italique: true);
        // x = 42 + 14 = 56 and width 483.28 = 511.28 − 28, so the paragraph is inset 14 pt on both
        // sides.
        y = ParagrapheCentre(g, Marge + 14, y, 483.28,
            "Je vous prie de bien vouloir verser à réception de ce titre exécutoire, la somme dont le montant figure dans la colonne « somme due » selon les indications données en dessous du présent titre.",
            police95i) + 12;

        // 6) tableau de décompte
        Centre(g, X0, Largeur, y, "OBJET ET DÉCOMPTE DE LA DETTE SOLIDAIRE", F(10.5, gras: true, souligne: true));
        y += 18;
        // Returns the cursor below the total line, so the signature block follows however many
        // créances were drawn.
        y = TableauCreances(g, y, t);
        y += 12;

        // 7) mentions de fait
        FaitALe(g, X0, y, t.EtabLieuSignature, t.DateCreation);
        y += 22;
        // The name is drawn 50 pt below the function label, leaving room for the signature.
        SignatureGauche(g, X0, y, "L'ordonnateur", t.EtabOrdNom);
        // The second signature starts at mid-page, 297.64 pt.
        SignatureGauche(g, PageL / 2, y, "Le comptable public", t.EtabCpNom);

        // 8) recouvrement + moyens de règlement
        const double yZone = 600;
        // Same 240 / 12 split as the top boxes, so the lower boxes line up under the upper ones.
        const double wRec = 240, ecartReg = 12;
        var wReg = Largeur - wRec - ecartReg;
        // These boxes are placed at y = 600 whatever the cursor reached above; their return values
        // are not used.
        BoiteAvecTitre(g, X0, yZone, wRec, "COMPTABLE EN CHARGE DU RECOUVREMENT", LignesRecouvrement(t));
        BoiteReglement(g, X0 + wRec + ecartReg, yZone, wReg, t);

        // 9) bas de page : filet + voies et délais de recours
        const double yBas = 760;
        // Footer rule at a fixed 760 pt, with the recourse text drawn from 4 pt below it.
        g.DrawLine(TraitNoir, X0, yBas, X1, yBas);
        var policeBas = F(7.5);
        Texte(g, X0, yBas + 4, "Voies et délais de recours :", F(7.5, gras: true));
        // Paragraph returns the y after its last line; + 2 separates the two recourse paragraphs.
        double y2 = Paragraphe(g, X0, yBas + 15, Largeur,
            "Le recouvrement des titres exécutoires est poursuivi jusqu'à opposition devant la juridiction compétente (Art. R421-68 du code de l'éducation).",
            policeBas, interligne: 10) + 2;
        Paragraphe(g, X0, y2, Largeur,
            "Toute contestation sur le bien fondé d'une créance de nature administrative doit être portée, dans le délai de deux mois suivant sa notification, devant la juridiction administrative compétente (Décret n°65-29 du 11/01/1965).",
            policeBas, interligne: 10);
    }

    /// <summary>Tableau de référence : exercice · émission · imputation · références à rappeler.</summary>
    private static double TableauReference(XGraphics g, double y, Titre t)
    {
        // Shares of 18/28/22/32 % add up to the full width: about 92.03, 143.16, 112.48 and 163.61
        // pt.
        var largeurs = new[] { Largeur * 0.18, Largeur * 0.28, Largeur * 0.22, Largeur * 0.32 };
        var titres = new[] { "Exercice d'origine", "Émis ou rendu exécutoire le",
                             "Imputation budgétaire", "Références à rappeler pour le règlement" };
        // The second column always shows the same fixed wording; empty fields show a dash.
        var donnees = new[] { ValOuTiret(t.ExerciceOrigine), "Voir les avis originaux",
                              ValOuTiret(t.Imputation), t.EleveNomComplet };

        double x = X0;
        for (var i = 0; i < 4; i++)
        {
            // Header row: 22 pt high, grey fill, text 5 pt below its top.
            g.DrawRectangle(TraitNoir, GrisFond, x, y, largeurs[i], 22);
            CentreSimpleHaut(g, x, largeurs[i], y + 5, titres[i], F(8.5, gras: true));
            x += largeurs[i];
        }
        x = X0;
        for (var i = 0; i < 4; i++)
        {
            // Data row: 20 pt high, directly under the header.
            g.DrawRectangle(TraitNoir, x, y + 22, largeurs[i], 20);
            // Only the fourth column, the name to quote with the payment, is bold.
            CentreSimpleHaut(g, x, largeurs[i], y + 22 + 5, donnees[i],
                             F(9.5, gras: i == 3));
            x += largeurs[i];
        }
        // 22 + 20 = 42 pt, the full height of both rows.
        return y + 42;
    }

    /// <summary>4 colonnes : objet · numéro créance · date d'émission · somme due.</summary>
    private static double TableauCreances(XGraphics g, double y, Titre t)
    {
        // Columns: object 40 % (204.51 pt), number 20 % (102.26 pt), so xCol2 = 246.51 and xCol3 =
        // 348.77; the amount is right-aligned on X1.
        var col1 = Largeur * 0.40;
        var col2 = Largeur * 0.20;
        var xCol2 = X0 + col1;
        var xCol3 = xCol2 + col2;

        var policeHead = F(9.5, gras: true, souligne: true);
        var policeCell = F(10);
        Texte(g, X0, y, "Objet de la créance", policeHead);
        Texte(g, xCol2, y, "Numéro de créance", policeHead);
        Texte(g, xCol3, y, "Date d'émission", policeHead);
        Droite(g, X1, y, "Somme due", policeHead);
        y += 18;

        // Summed here from the same Montant values as Titre.Total, so the printed total matches
        // it.
        decimal somme = 0;
        foreach (var c in t.Creances)
        {
            Texte(g, X0, y, c.Objet, policeCell);
            Texte(g, xCol2, y, c.Reference, policeCell);
            Texte(g, xCol3, y, FormatDate(c.DateCreance), policeCell);
            Droite(g, X1, y, Nombre(c.Montant), policeCell);
            somme += c.Montant;
            // Each créance takes 14 pt of text plus 5 pt after its thin rule, 19 pt per row.
            y += 14;
            g.DrawLine(TraitFin, X0, y, X1, y);
            y += 5;
        }
        y += 6;
        // The label ends at X1 − 22 % (440.80 pt), just left of the rule that starts at X1 − 20 %
        // (451.02 pt).
        Droite(g, X1 - Largeur * 0.22, y, "Total :", F(10, gras: true));
        // Rule drawn 2 pt above the top of the total text, spanning the amount column.
        g.DrawLine(TraitNoir, X1 - Largeur * 0.20, y - 2, X1, y - 2);
        Droite(g, X1, y, Nombre(somme), F(10, gras: true));
        return y + 14;
    }

    /// <summary>Moyens de règlement : chèque, virement, espèces.</summary>
    private static void BoiteReglement(XGraphics g, double x, double y, double w, Titre t)
    {
        var pad = 8;
        var cx = x + pad;
        var cw = w - 2 * pad;
        var cy = y + 8;
        // Centre's return value is ignored; the cursor moves a fixed 16 pt below the title.
        Centre(g, x, w, cy, "MOYENS DE RÈGLEMENT", F(9.5, gras: true)); cy += 16;

        cy = Paragraphe(g, cx, cy, cw,
            "La somme due est à verser dès réception à l'agent comptable de l'établissement au choix :",
            F(8.5), interligne: 10, justifie: false) + 4;
        // Texte returns y + 13, so each call places the next line directly below.
        cy = Texte(g, cx, cy, "1/ Par chèque bancaire à l'ordre de :", F(8.5, gras: true));
        cy = Texte(g, cx + 8, cy, ValOuTiret(t.EtabRegOrdreCheque), F(8.5)) + 2;
        cy = Texte(g, cx, cy, "2/ Par virement sur le compte du Trésor suivant :", F(8.5, gras: true));
        // The account label line is skipped when blank, but the IBAN/BIC line is always drawn, as
        // a dash when both are empty.
        if (!string.IsNullOrWhiteSpace(t.EtabRegIntituleCompte))
            cy = Texte(g, cx + 8, cy, t.EtabRegIntituleCompte, F(8.5));
        cy = Texte(g, cx + 8, cy, IbanBic(t), F(8.5)) + 2;
        cy = Texte(g, cx, cy, "3/ En espèces", F(8.5, gras: true));
        // Without a cash desk entry, a default sentence about the establishment's cash desk is
        // printed.
        cy = Paragraphe(g, cx + 8, cy, cw - 8,
            ValOuTiret(t.EtabRegCaisse, "à la caisse de l'établissement ou de l'agence comptable."),
            F(8.5), interligne: 10, justifie: false) + 6;

        // The frame is drawn last because its height comes from where the content ended.
        g.DrawRectangle(TraitNoir, x, y, w, cy - y);
    }

    // --------------------------------------------------- contenus ---

    private static string[] LignesEtab(Titre t)
    {
        // The intitulé is always added first; if it is empty, BoiteAvecTitre treats it as a 6 pt
        // spacer.
        var l = new List<string> { t.EtabIntitule };
        if (!string.IsNullOrWhiteSpace(t.EtabAdresse)) l.Add(t.EtabAdresse);
        // Trim absorbs a missing half: an empty postcode with a commune gives just the commune,
        // and both empty give "" and no line.
        var cp = (t.EtabCodePostal + " " + t.EtabCommune).Trim();
        if (cp.Length > 0) l.Add(cp);
        // Empty entry = 6 pt gap before the contact lines.
        l.Add("");
        if (!string.IsNullOrWhiteSpace(t.EtabTelephone)) l.Add("Tél : " + t.EtabTelephone);
        if (!string.IsNullOrWhiteSpace(t.EtabEmail)) l.Add("Courriel : " + t.EtabEmail);
        return l.ToArray();
    }

    /// <summary>
    /// Every débiteur's name is listed in list order, but only the first one's address follows.
    /// </summary>
    private static string[] LignesDebiteurs(Titre t)
    {
        var l = new List<string>();
        foreach (var d in t.Debiteurs) l.Add(d.NomComplet);
        var premier = t.Debiteurs.FirstOrDefault();
        if (premier is not null)
        {
            foreach (var a in new[] { premier.Adresse1, premier.Adresse2, premier.Adresse3 })
                if (!string.IsNullOrWhiteSpace(a)) l.Add(a);
            var cp = (premier.CodePostal + " " + premier.Ville).Trim();
            if (cp.Length > 0) l.Add(cp);
        }
        return l.ToArray();
    }

    private static string[] LignesRecouvrement(Titre t)
    {
        // The two empty entries always add two 6 pt gaps, even when the lines around them are
        // absent.
        var l = new List<string>();
        if (!string.IsNullOrWhiteSpace(t.EtabRecNom)) l.Add(t.EtabRecNom);
        l.Add("");
        if (!string.IsNullOrWhiteSpace(t.EtabRecService)) l.Add(t.EtabRecService);
        if (!string.IsNullOrWhiteSpace(t.EtabRecAdresse)) l.Add(t.EtabRecAdresse);
        var cp = (t.EtabRecCodePostal + " " + t.EtabRecCommune).Trim();
        if (cp.Length > 0) l.Add(cp);
        l.Add("");
        if (!string.IsNullOrWhiteSpace(t.EtabRecTelephone)) l.Add("Tél : " + t.EtabRecTelephone);
        if (!string.IsNullOrWhiteSpace(t.EtabRecEmail)) l.Add("Courriel : " + t.EtabRecEmail);
        return l.ToArray();
    }

    /// <summary>
    /// Three cases: both blank gives "—", blank BIC gives the IBAN alone, otherwise IBAN and BIC
    /// are joined by a dash separator.
    /// </summary>
    private static string IbanBic(Titre t)
    {
        if (string.IsNullOrWhiteSpace(t.EtabRegIban) && string.IsNullOrWhiteSpace(t.EtabRegBic))
            return "—";
        if (string.IsNullOrWhiteSpace(t.EtabRegBic)) return t.EtabRegIban;
        return t.EtabRegIban + "   —   BIC " + t.EtabRegBic;
    }

    /// <summary>Cadre avec titre centré (8,5 pt gras) et lignes en 9,5 pt.</summary>
    private static double BoiteAvecTitre(XGraphics g, double x, double y, double w,
                                         string titre, IReadOnlyList<string> lignes)
    {
        // Layout: title at y + 6, lines from y + 20 at 13 pt each, 6 pt per empty entry, then 4 pt
        // of padding. Three lines give 20 + 39 + 4 = 63 pt of height.
        var police95 = F(9.5);
        Centre(g, x, w, y + 6, titre, F(8.5, gras: true));
        var yy = y + 6 + 14;
        foreach (var l in lignes)
        {
            if (l.Length == 0) { yy += 6; continue; }
            yy = Texte(g, x + 8, yy, l, police95);
        }
        yy += 4;
        g.DrawRectangle(TraitNoir, x, y, w, yy - y);
        return yy;
    }

    // ------------------------------------------------ trait + texte ---

    private static readonly Dictionary<int, XFont> CacheFonts = new();

    /// <summary>
    /// The key packs the size in tenths times 16, plus 1 for bold, 2 for underline and 4 for
    /// italic. For example, 9.5 bold gives 95·16 + 1 = 1521. Sizes that agree to the tenth share
    /// one entry.
    /// </summary>
    private static XFont F(double taille, bool gras = false, bool souligne = false, bool italique = false)
    {
        // cache : évite de recréer la même entité de police à chaque cellule
        var cle = (int)(taille * 10) * 16 + (gras ? 1 : 0) + (souligne ? 2 : 0) + (italique ? 4 : 0);
        if (CacheFonts.TryGetValue(cle, out var trouvee)) return trouvee;
        var style = XFontStyleEx.Regular;
        if (gras) style |= XFontStyleEx.Bold;
        if (souligne) style |= XFontStyleEx.Underline;
        if (italique) style |= XFontStyleEx.Italic;
        // The family name does not matter to PoliceResolver, which picks the Arial face from the
        // style flags alone.
        var f = new XFont("Arial", taille, style);
        CacheFonts[cle] = f;
        return f;
    }

    /// <summary>Écrit du texte avec son coin haut gauche en (x, y) ; renvoie le y de la ligne suivante.</summary>
    private static double Texte(XGraphics g, double x, double y, string s, XFont f)
    {
        // The fixed 13 pt advance ignores font size, so larger fonts need manual spacing by the
        // caller.
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
        return y + 13;
    }

    private static void Droite(XGraphics g, double xDroite, double y, string s, XFont f)
    {
        // The measured width moves the start left so the text ends exactly at xDroite.
        var largeur = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(xDroite - largeur, y), XStringFormats.TopLeft);
    }

    private static double Centre(XGraphics g, double x, double w, double y, string s, XFont f)
    {
        var largeur = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x + (w - largeur) / 2, y), XStringFormats.TopLeft);
        // Returns y + 15, whereas CentreSimple returns y + 12 and CentreSimpleHaut returns
        // nothing.
        return y + 15;
    }

    private static double CentreSimple(XGraphics g, double x, double w, double y, string s, XFont f)
    {
        var largeur = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x + (w - largeur) / 2, y), XStringFormats.TopLeft);
        return y + 12;
    }

    private static void CentreSimpleHaut(XGraphics g, double x, double w, double y, string s, XFont f)
    {
        var largeur = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x + (w - largeur) / 2, y), XStringFormats.TopLeft);
    }

    private static void FaitALe(XGraphics g, double x, double y, string lieu, string date)
    {
        Texte(g, x, y, "Fait à", F(10, gras: true));
        // An empty place shows 18 dots to be filled by hand; the fixed offsets 38, 140 and 165 pt
        // space the four pieces.
        Texte(g, x + 38, y, ValOuPointille(lieu, 18), F(10));
        Texte(g, x + 140, y, ", le", F(10, gras: true));
        Texte(g, x + 165, y, FormatDate(date), F(10));
    }

    private static void SignatureGauche(XGraphics g, double x, double y, string fonction, string nom)
    {
        Texte(g, x, y, fonction, F(10, gras: true, souligne: true));
        Texte(g, x, y + 50, nom, F(10));
    }

    // --------------------------------------- paragraphe sur mesure ---

    /// <summary>
    /// Paragraphe à largeur fixe, retour à la ligne au mot près,
    /// justifié sauf sur la dernière ligne si demandé.
    /// </summary>
    private static double Paragraphe(XGraphics g, double x, double y, double largeur, string texte,
                                     XFont? f = null, double interligne = 12.5, bool justifie = true)
    {
        // Default font: Arial 10 pt regular.
        f ??= F(10);
        var lignes = Decouper(g, texte, f, largeur);
        for (var i = 0; i < lignes.Count; i++)
        {
            // The last line is never justified, so a short final line is not stretched across the
            // width.
            var dernier = i == lignes.Count - 1;
            if (justifie && !dernier)
                LigneJustifiee(g, x, y, largeur, lignes[i], f);
            else
                g.DrawString(lignes[i], f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
            y += interligne;
        }
        return y;
    }

    private static double ParagrapheCentre(XGraphics g, double x, double y, double largeur, string texte,
                                           XFont? f = null, double interligne = 12.5)
    {
        f ??= F(10);
        foreach (var l in Decouper(g, texte, f, largeur))
        {
            var cx = g.MeasureString(l, f).Width;
            g.DrawString(l, f, XBrushes.Black, new XPoint(x + (largeur - cx) / 2, y), XStringFormats.TopLeft);
            y += interligne;
        }
        return y;
    }

    private static List<string> Decouper(XGraphics g, string texte, XFont f, double largeur)
    {
        var lignes = new List<string>();
        var courante = "";
        // Words are split on single spaces only, so tabs or line breaks stay inside a word.
        foreach (var mot in texte.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var essai = courante.Length == 0 ? mot : courante + " " + mot;
            // The length check lets the first word of a line through even when it is wider than
            // the box, so an over-long word gets a line of its own instead of looping.
            if (courante.Length > 0 && g.MeasureString(essai, f).Width > largeur)
            {
                lignes.Add(courante);
                courante = mot;
            }
            else courante = essai;
        }
        if (courante.Length > 0) lignes.Add(courante);
        // Empty or blank text yields one empty line, so callers still advance by one line spacing.
        return lignes.Count > 0 ? lignes : new List<string> { "" };
    }

    /// <summary>Mots écartés pour remplir la ligne jusqu'au bord droit.</summary>
    private static void LigneJustifiee(XGraphics g, double x, double y, double largeur, string ligne, XFont f)
    {
        var mots = ligne.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word cannot be spread out, so it is drawn left-aligned.
        if (mots.Length <= 1)
        {
            g.DrawString(ligne, f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
            return;
        }
        double total = mots.Sum(m => g.MeasureString(m, f).Width);
        // Free space is shared between the gaps. For example, width 400 with four words totalling
        // 340 pt gives (400 − 340) / 3 = 20 pt per gap.
        var delta = (largeur - total) / (mots.Length - 1);
        // When the words are wider than the line, a normal space width is used instead of a
        // negative gap.
        if (delta < 0) delta = g.MeasureString(" ", f).Width;
        double xx = x;
        foreach (var m in mots)
        {
            g.DrawString(m, f, XBrushes.Black, new XPoint(xx, y), XStringFormats.TopLeft);
            xx += g.MeasureString(m, f).Width + delta;
        }
    }

    // ------------------------------------------------- petits outils ---

    private static string ValOuTiret(string? v) =>
        string.IsNullOrWhiteSpace(v) ? "—" : v.Trim();

    /// <summary>
    /// Same as the one-argument form, but with a caller-chosen fallback instead of the dash.
    /// </summary>
    private static string ValOuTiret(string? v, string defautTexte) =>
        string.IsNullOrWhiteSpace(v) ? defautTexte : v.Trim();

    private static string ValOuPointille(string v, int largeur) =>
        v.Trim().Length > 0 ? v.Trim() : new string('.', largeur);

    /// <summary>
    /// "N2" in fr-FR groups thousands and uses a decimal comma with two digits, so 1234.5 prints as
    /// "1 234,50".
    /// </summary>
    private static string Nombre(decimal m) => m.ToString("N2", Fr);

    private static string FormatDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        // formats attendus : aaaa-MM-jj, avec heure possible, ou jj/MM/aaaa ;
        // sinon la valeur est rendue telle quelle
        var formats = new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "dd/MM/yyyy" };
        // The three patterns are parsed exactly with the invariant culture and re-emitted
        // day/month/year; anything else, including a time with seconds, fails here.
        if (DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var d))
            return d.ToString("dd/MM/yyyy");
        // Unparsed values are returned unchanged, untrimmed.
        return v;
    }
}

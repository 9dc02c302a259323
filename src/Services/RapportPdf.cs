/*
 * Builds five landscape A4 PDF reports about TE records and their payments, each saved to the path
 * the caller gives. Each public method loads rows through TitreService.ListerLignes or its own
 * SQLite query, keeps those matching the Filtres values it uses, then draws a header, a table with
 * weighted columns and a totals row. The drawing helpers take the current vertical position y and
 * return the next one. All reports except the yearly one start a new page once y passes 523.28
 * points, putting the footer on the old page first. Fonts come from a shared cache, and the static
 * constructor installs a font resolver before any font is built.
 */
using System.Linq;
using Microsoft.Data.Sqlite;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Fonts;
using ScolarTE.Data;

namespace ScolarTE.Services;

/// <summary>
/// Génération des rapports TE en PDF avec PDFsharp.
/// </summary>
internal static class RapportPdf
{
    /// <summary>
    /// Filter settings passed to every report; each report reads only the fields its method uses.
    /// </summary>
    public sealed class Filtres
    {
        /// <summary>
        /// EtabIntitule is shown only when this is set; otherwise the header reads "Tous
        /// établissements".
        /// </summary>
        public long? EtablissementId;     // null = tous
        /// <summary>
        /// With DateFin defaulting to today, a new Filtres covers the current year up to today.
        /// </summary>
        public DateTime DateDebut = new DateTime(DateTime.Today.Year, 1, 1);
        public DateTime DateFin = DateTime.Today;
        public string? Statut;            // null = tous
        public string EtabIntitule = "";  // libellé seul (pour l'affichage)
    }

    // Géométrie (paysage A4, points PDF)
    private const double PageL = 841.89, PageH = 595.28, Marge = 36;
    /// <summary>
    /// Largeur is 841.89 − 72 = 769.89 points, the width that every table row shares out by column
    /// weights.
    /// </summary>
    private const double X0 = Marge, X1 = PageL - Marge, Largeur = X1 - X0;
    private static readonly XPen TraitNoir = new XPen(XColors.Black, 0.7);
    private static readonly XPen TraitFin = new XPen(XColor.FromArgb(170, 170, 170), 0.4);
    private static readonly XSolidBrush GrisFond = new XSolidBrush(XColor.FromArgb(235, 237, 240));
    private static readonly XSolidBrush AccentBleu = new XSolidBrush(XColor.FromArgb(26, 95, 180));
    private static readonly System.Globalization.CultureInfo Fr =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Filled by F and keyed by size and weight, so each font combination is built only once.
    /// </summary>
    private static readonly Dictionary<int, XFont> Cache = new();

    static RapportPdf()
    {
        // Sets the resolver only when none is set yet. This runs before any report method, so it
        // is in place before F builds an XFont.
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new PoliceResolver();
    }

    // ---------------- 1. État des TE par année (filtrable) ----------------
    public static void EtatTeParAnnee(string chemin, Filtres f)
    {
        // The period filters are ignored here: all years are grouped, rows whose creation date
        // does not parse (year 0) are dropped, and the newest year comes first.
        var lignes = TitreService.ListerLignes(f.EtablissementId, f.Statut)
            .Select(l => new { L = l, Annee = ParseAnnee(l.DateCreation) })
            .Where(x => x.Annee > 0)
            .GroupBy(x => x.Annee).OrderByDescending(g => g.Key).ToList();

        using var doc = NouveauDoc("État des TE émis par année — ScolarTE");
        using var g = NouvellePage(doc);
        double y = DessinerEnTete(g, "État des titres exécutoires émis par année",
            "Filtres : " + LibelleFiltres(f, sansPeriode: true));

        // These are weights, not points: the row helpers divide each by the sum, so 14 of 100
        // gives 107.8 of the 769.89-point width.
        double[] w = { 14, 14, 22, 18, 18, 14 }; // proportions
        string[] entetes = { "Année", "TE émis", "Montant total", "Recouvré", "Reste", "Taux" };
        y = LigneEntete(g, y, entetes, w);

        decimal tot = 0, encTot = 0; int nbTot = 0;
        foreach (var grp in lignes)
        {
            decimal montant = grp.Sum(x => x.L.Total), encaisse = grp.Sum(x => x.L.Encaisse);
            // Math.Round on a decimal rounds halves to even, so 125 recovered of 1000 gives 12.5
            // and prints 12 %. A zero total shows 0 % instead of dividing by zero.
            int taux = montant > 0 ? (int)Math.Round(encaisse * 100m / montant) : 0;
            y = LigneTexte(g, y, new[] {
                grp.Key.ToString(), grp.Count().ToString(), Montant.Formater(montant),
                Montant.Formater(encaisse), Montant.Formater(montant - encaisse), taux + " %" },
                w, new[] { false, true, true, true, true, true });
            nbTot += grp.Count(); tot += montant; encTot += encaisse;
        }
        int tauxGl = tot > 0 ? (int)Math.Round(encTot * 100m / tot) : 0;
        y = LigneTotal(g, y, new[] { "TOTAL", nbTot.ToString(), Montant.Formater(tot),
            Montant.Formater(encTot), Montant.Formater(tot - encTot), tauxGl + " %" }, w,
            new[] { false, true, true, true, true, true });

        // The whole report is drawn on one page, so the footer is always page 1.
        PiedDePage(g, 1);
        doc.Save(chemin);
    }

    // ---------------- 2. Liste des TE ----------------
    public static void ListeTe(string chemin, Filtres f)
    {
        // Rows whose creation date does not parse pass DansPeriode and are listed.
        var lignes = TitreService.ListerLignes(f.EtablissementId, f.Statut)
            .Where(l => DansPeriode(l.DateCreation, f.DateDebut, f.DateFin)).ToList();

        using var doc = NouveauDoc("Liste des TE — ScolarTE");
        // Declared with var, not using, because g is replaced at each page break and disposed by
        // hand.
        var g = NouvellePage(doc);
        double y = DessinerEnTete(g, "Liste des titres exécutoires",
            "Filtres : " + LibelleFiltres(f));

        double[] w = { 9, 8, 16, 22, 11, 11, 11, 12 };
        string[] entetes = { "N° TE", "Date", "Élève", "Débiteurs", "Total", "Encaissé", "Reste", "Statut" };
        y = LigneEntete(g, y, entetes, w);
        // Number of the page g is drawing on; it goes up only when a break starts a new page.
        int page = 1;

        decimal to = 0, en = 0;
        foreach (var l in lignes)
        {
            // The break line is 595.28 − 36 − 36 = 523.28. A row takes 16 points, so the last row
            // ends above the footer rule at 567.28.
            if (y > PageH - Marge - 36)
            { PiedDePage(g, page++); g.Dispose(); g = NouvellePage(doc);
              // Continued pages pass an empty filter text, so only the title and the print date
              // are repeated.
              y = DessinerEnTete(g, "Liste des titres exécutoires (suite)", "");
              y = LigneEntete(g, y, entetes, w); }
            y = LigneTexte(g, y, new[] {
                l.Reference, FormatDate(l.DateCreation), (l.EleveNom + " " + l.ElevePrenom).Trim(),
                Tronquer(l.Debiteurs ?? "", 64), Montant.Formater(l.Total), Montant.Formater(l.Encaisse),
                Montant.Formater(l.Reste), l.Statut }, w,
                new[] { false, false, false, false, true, true, true, false });
            to += l.Total; en += l.Encaisse;
        }
        y = LigneTotal(g, y, new[] { "TOTAL", "", "", $"{lignes.Count} TE", Montant.Formater(to),
            Montant.Formater(en), Montant.Formater(to - en), "" }, w,
            new[] { false, false, false, false, true, true, true, false });
        PiedDePage(g, page);
        g.Dispose();
        doc.Save(chemin);
    }

    // ---------------- 3. État des restes à recouvrer (émis non soldés) ----------------
    public static void EtatRestesARecouvrer(string chemin, Filtres f)
    {
        // Null is passed for the status, so f.Statut and the period are not applied. Only unpaid
        // balances whose status is not archived are kept, oldest first.
        var lignes = TitreService.ListerLignes(f.EtablissementId, null)
            .Where(l => l.Reste > 0 && l.Statut != Statut.Archive)
            .OrderBy(l => l.DateCreation).ToList();

        using var doc = NouveauDoc("État des restes à recouvrer — ScolarTE");
        var g = NouvellePage(doc);
        double y = DessinerEnTete(g, "État des restes à recouvrer",
            $"Établissement : {LibelleEtab(f)}  ·  Édité le {DateTime.Now:dd/MM/yyyy}");

        double[] w = { 10, 10, 12, 18, 24, 14, 12 };
        string[] entetes = { "N° TE", "Émis le", "Ancienneté", "Élève", "Débiteurs", "Reste dû", "Statut" };
        y = LigneEntete(g, y, entetes, w);
        int page = 1;

        decimal reste = 0;
        foreach (var l in lignes)
        {
            if (y > PageH - Marge - 36)
            { PiedDePage(g, page++); g.Dispose(); g = NouvellePage(doc);
              y = DessinerEnTete(g, "État des restes à recouvrer (suite)", "");
              y = LigneEntete(g, y, entetes, w); }
            // A date that does not parse gives −1, and a creation date after today gives a
            // negative count; both print as a dash.
            int jours = JoursDepuis(l.DateCreation);
            y = LigneTexte(g, y, new[] {
                l.Reference, FormatDate(l.DateCreation), jours < 0 ? "—" : jours + " j",
                (l.EleveNom + " " + l.ElevePrenom).Trim(),
                Tronquer(l.Debiteurs ?? "", 70), Montant.Formater(l.Reste), l.Statut }, w,
                new[] { false, false, false, false, false, true, false });
            reste += l.Reste;
        }
        y = LigneTotal(g, y, new[] { "TOTAL", "", "", "", $"{lignes.Count} TE en cours",
            Montant.Formater(reste), "" }, w, new[] { false, false, false, false, false, true, false });
        PiedDePage(g, page);
        g.Dispose();
        doc.Save(chemin);
    }

    // ---------------- 4. Synthèse du recouvrement ----------------
    public static void SyntheseRecouvrement(string chemin, Filtres f)
    {
        var tous = TitreService.ListerLignes(f.EtablissementId, f.Statut)
            .Where(l => DansPeriode(l.DateCreation, f.DateDebut, f.DateFin)).ToList();
        // The four cards, the rate and both tables below all use this same filtered set of rows.
        decimal emis = tous.Sum(l => l.Total), paye = tous.Sum(l => l.Encaisse);
        decimal reste = emis - paye;
        int taux = emis > 0 ? (int)Math.Round(paye * 100m / emis) : 0;

        using var doc = NouveauDoc("Synthèse du recouvrement — ScolarTE");
        // The summary tables break onto further pages like the list reports.
        var g = NouvellePage(doc);
        double y = DessinerEnTete(g, "Synthèse du recouvrement",
            "Filtres : " + LibelleFiltres(f));

        // 4 encadrés de synthèse
        double w4 = (Largeur - 3 * 14) / 4;
        // Four cards share the width with 14-point gaps: (769.89 − 42) / 4 ≈ 181.97 points each,
        // so card n starts at X0 + n × 195.97.
        Carte(g, X0 + 0 * (w4 + 14), y, w4, "TE émis", tous.Count.ToString());
        Carte(g, X0 + 1 * (w4 + 14), y, w4, "Montant total", Montant.Formater(emis));
        Carte(g, X0 + 2 * (w4 + 14), y, w4, "Recouvré", Montant.Formater(paye));
        Carte(g, X0 + 3 * (w4 + 14), y, w4, "Reste à recouvrer", Montant.Formater(reste));
        // Cards are 80 points tall, so 90 leaves a 10-point gap before the centred rate line.
        y += 90;
        Centrer(g, y, $"Taux de recouvrement : {taux} %", F(18, true));
        y += 36;

        // Par établissement
        var parEtab = tous.GroupBy(l => l.EtabIntitule)
            .Select(gr => new { Etab = gr.Key, Nb = gr.Count(), Tot = gr.Sum(l => l.Total), Enc = gr.Sum(l => l.Encaisse) })
            .OrderByDescending(x => x.Tot).ToList();
        Texte(g, X0, y, "Détail par établissement", F(11, true));
        y += 22;
        var we = new[] { 36d, 10, 16, 14, 14, 10 };
        string[] entetes = { "Établissement", "TE émis", "Montant total", "Recouvré", "Reste", "Taux" };
        y = LigneEntete(g, y, entetes, we);
        int page = 1;
        foreach (var x in parEtab)
        {
            if (y > PageH - Marge - 36)
            { PiedDePage(g, page++); g.Dispose(); g = NouvellePage(doc);
              y = DessinerEnTete(g, "Synthèse du recouvrement (suite)", "");
              y = LigneEntete(g, y, entetes, we); }
            // Uses the same rounding and zero guard as the overall rate.
            int t = x.Tot > 0 ? (int)Math.Round(x.Enc * 100m / x.Tot) : 0;
            y = LigneTexte(g, y, new[] { Tronquer(x.Etab, 60), x.Nb.ToString(), Montant.Formater(x.Tot),
                Montant.Formater(x.Enc), Montant.Formater(x.Tot - x.Enc), t + " %" }, we,
                new[] { false, true, true, true, true, true });
        }

        // Par statut
        var parStatut = tous.GroupBy(l => l.Statut)
            .Select(gr => new { Statut = gr.Key, Nb = gr.Count(), Tot = gr.Sum(l => l.Total) })
            .OrderByDescending(x => x.Nb).ToList();
        // The status table (56 points of titles, then 16 a row) goes whole to a new page when its
        // last row would start below the break line of the lists.
        if (y + 56 + 16 * (parStatut.Count - 1) > PageH - Marge - 36)
        { PiedDePage(g, page++); g.Dispose(); g = NouvellePage(doc);
          y = DessinerEnTete(g, "Synthèse du recouvrement (suite)", ""); }
        // These 12 points, the 22 for the title and the 22 for the header row make up the 56 used
        // in the check above.
        y += 12;
        Texte(g, X0, y, "Répartition par statut", F(11, true));
        y += 22;
        var ws = new[] { 70d, 14, 16 };
        y = LigneEntete(g, y, new[] { "Statut", "Nombre", "Montant" }, ws);
        // Status rows do not check for breaks one by one; they rely on the whole-table check
        // above.
        foreach (var x in parStatut)
            y = LigneTexte(g, y, new[] { x.Statut, x.Nb.ToString(), Montant.Formater(x.Tot) }, ws,
                new[] { false, true, true });

        PiedDePage(g, page);
        g.Dispose();
        doc.Save(chemin);
    }

    // ---------------- 5. Journal des encaissements (période) ----------------
    public static void JournalEncaissements(string chemin, Filtres f)
    {
        // Reads payments, not TE rows: the period applies to the payment date, and f.Statut is not
        // used.
        var encs = LireEncaissementsPeriode(f);

        using var doc = NouveauDoc("Journal des encaissements — ScolarTE");
        var g = NouvellePage(doc);
        double y = DessinerEnTete(g, "Journal des encaissements",
            "Filtres : " + LibelleFiltres(f, sansStatut: true));

        double[] w = { 10, 11, 22, 11, 22, 14, 10 };
        string[] entetes = { "Date", "N° TE", "Élève", "Moyen", "Référence", "Saisi par", "Montant" };
        y = LigneEntete(g, y, entetes, w);
        int page = 1;

        decimal total = 0;
        foreach (var e in encs)
        {
            if (y > PageH - Marge - 36)
            { PiedDePage(g, page++); g.Dispose(); g = NouvellePage(doc);
              y = DessinerEnTete(g, "Journal des encaissements (suite)", "");
              y = LigneEntete(g, y, entetes, w); }
            y = LigneTexte(g, y, new[] { FormatDate(e.Date), e.TitreRef, Tronquer(e.Eleve, 50),
                e.Moyen, Tronquer(e.Reference, 60), Tronquer(e.SaisiPar, 36), Montant.Formater(e.Montant) }, w,
                new[] { false, false, false, false, false, false, true });
            total += e.Montant;
        }
        y = LigneTotal(g, y, new[] { "TOTAL", "", "", "", "", $"{encs.Count} encaissements",
            Montant.Formater(total) }, w, new[] { false, false, false, false, false, false, true });
        PiedDePage(g, page);
        g.Dispose();
        doc.Save(chemin);
    }

    /// <summary>
    /// One journal row. Eleve holds the last and first names joined and trimmed.
    /// </summary>
    private sealed record EncaissementLigne(string Date, string TitreRef, string Eleve, string Moyen,
        string Reference, string SaisiPar, decimal Montant);

    private static List<EncaissementLigne> LireEncaissementsPeriode(Filtres f)
    {
        var res = new List<EncaissementLigne>();
        // The connection, command and reader are disposed when the method returns, after every row
        // has been copied into res.
        using var cn = Db.OpenTe(); using var cmd = cn.CreateCommand();
        // Values are bound as parameters; only the fixed establishment clause is added to the SQL
        // text.
        string sql = @"
            SELECT e.date_paiement, t.reference, t.eleve_nom, t.eleve_prenom,
                   e.moyen, e.reference, e.saisi_par, e.montant
              FROM titre_encaissements e
              JOIN titres t ON t.id = e.id_titre
             WHERE e.date_paiement BETWEEN $d1 AND $d2";
        if (f.EtablissementId is long eid) sql += " AND t.etab_id = $eid";
        // Sorting by id after the date gives payments made on the same day a fixed order.
        sql += " ORDER BY e.date_paiement, e.id;";
        cmd.CommandText = sql;
        // Both bounds are sent as yyyy-MM-dd text, and BETWEEN includes both ends.
        cmd.Parameters.AddWithValue("$d1", f.DateDebut.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$d2", f.DateFin.ToString("yyyy-MM-dd"));
        // Uses the same condition as the clause above, so the SQL text and its parameters always
        // match.
        if (f.EtablissementId is long) cmd.Parameters.AddWithValue("$eid", f.EtablissementId.Value);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            res.Add(new EncaissementLigne(Db.Str(rd, 0), Db.Str(rd, 1), (Db.Str(rd, 2) + " " + Db.Str(rd, 3)).Trim(),
                Db.Str(rd, 4), Db.Str(rd, 5), Db.Str(rd, 6), Montant.Lire(rd, 7)));
        return res;
    }

    // ---------------- primitives PDF ----------------
    private static PdfDocument NouveauDoc(string titre)
        => new PdfDocument { Info = { Title = titre } };

    /// <summary>
    /// Each page is set to A4 landscape so it matches the PageL and PageH sizes that the layout
    /// assumes.
    /// </summary>
    private static XGraphics NouvellePage(PdfDocument doc)
    {
        var p = doc.AddPage();
        p.Size = PdfSharp.PageSize.A4;
        p.Orientation = PdfSharp.PageOrientation.Landscape;
        return XGraphics.FromPdfPage(p);
    }

    /// <summary>
    /// Draws the blue bar, the title, an optional filter line and the print time. It returns 76,
    /// the fixed y where the table starts whatever was drawn.
    /// </summary>
    private static double DessinerEnTete(XGraphics g, string titre, string filtres)
    {
        g.DrawRectangle(AccentBleu, X0, Marge, 4, 26);
        Texte(g, 48, Marge, titre, F(15, true));
        if (filtres.Length > 0) Texte(g, 48, 54, filtres, F(8.5));
        Droite(g, X1, 42, "Édité le " + DateTime.Now.ToString("dd/MM/yyyy à HH:mm"), F(8.5));
        return 76;
    }

    /// <summary>
    /// Returns y + 22: a 20-point grey band plus 2 points below its rule.
    /// </summary>
    private static double LigneEntete(XGraphics g, double y, string[] entetes, double[] poids)
    {
        double x = X0, tot = poids.Sum();
        g.DrawRectangle(GrisFond, X0, y, Largeur, 20);
        for (int i = 0; i < entetes.Length; i++)
        {
            // poids needs at least as many entries as entetes; each column gets its weight's share
            // of Largeur.
            double larg = Largeur * poids[i] / tot;
            Texte(g, x + 4, y + 4, entetes[i], F(8.5, true));
            x += larg;
        }
        g.DrawLine(TraitNoir, X0, y + 20, X1, y + 20);
        return y + 22;
    }

    /// <summary>
    /// Each row takes 16 points: text 2 points below y, a thin rule at y + 14, and a returned y 2
    /// points lower. poids and droite need at least as many entries as val.
    /// </summary>
    private static double LigneTexte(XGraphics g, double y, string[] val, double[] poids, bool[] droite)
    {
        double x = X0, tot = poids.Sum();
        for (int i = 0; i < val.Length; i++)
        {
            double larg = Largeur * poids[i] / tot;
            // Right-aligned cells end 4 points inside the column's right edge, left-aligned ones
            // start 4 points inside its left edge, and a null value prints as empty.
            if (droite[i]) Droite(g, x + larg - 4, y + 2, val[i] ?? "", F(8.5));
            else Texte(g, x + 4, y + 2, val[i] ?? "", F(8.5));
            x += larg;
        }
        y += 14;
        g.DrawLine(TraitFin, X0, y, X1, y);
        return y + 2;
    }

    /// <summary>
    /// Draws a black rule 2 points below y and the bold values 4 points under it, then returns a y
    /// 22 points below the start.
    /// </summary>
    private static double LigneTotal(XGraphics g, double y, string[] val, double[] poids, bool[] droite)
    {
        double x = X0, tot = poids.Sum();
        y += 2;
        g.DrawLine(TraitNoir, X0, y, X1, y);
        y += 4;
        for (int i = 0; i < val.Length; i++)
        {
            double larg = Largeur * poids[i] / tot;
            if (droite[i]) Droite(g, x + larg - 4, y, val[i] ?? "", F(9, true));
            else Texte(g, x + 4, y, val[i] ?? "", F(9, true));
            x += larg;
        }
        return y + 16;
    }

    /// <summary>
    /// An 80-point box with a 3-point blue band on top, a small label, then a large bold value.
    /// </summary>
    private static void Carte(XGraphics g, double x, double y, double w, string libelle, string valeur)
    {
        g.DrawRectangle(TraitNoir, x, y, w, 80);
        g.DrawRectangle(AccentBleu, x, y, w, 3);
        Texte(g, x + 10, y + 12, libelle, F(8.5));
        Texte(g, x + 10, y + 30, valeur, F(15, true));
    }

    /// <summary>
    /// The footer sits inside the bottom margin: a rule at 567.28, text at 571.28, and the page
    /// number right-aligned at X1.
    /// </summary>
    private static void PiedDePage(XGraphics g, int page)
    {
        g.DrawLine(TraitFin, X0, PageH - Marge + 8, X1, PageH - Marge + 8);
        Texte(g, X0, PageH - Marge + 12, "ScolarTE — Rapport généré le " + DateTime.Now.ToString("dd/MM/yyyy à HH:mm"), F(8));
        Droite(g, X1, PageH - Marge + 12, "Page " + page, F(8));
    }

    private static void Texte(XGraphics g, double x, double y, string s, XFont f)
        => g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);

    /// <summary>
    /// Right-aligns by measuring the text's width and starting it that far to the left of xDroite.
    /// </summary>
    private static void Droite(XGraphics g, double xDroite, double y, string s, XFont f)
    {
        double w = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(xDroite - w, y), XStringFormats.TopLeft);
    }

    /// <summary>
    /// Centres across the table width between the margins, not across the whole page.
    /// </summary>
    private static void Centrer(XGraphics g, double y, string s, XFont f)
    {
        double w = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(X0 + (Largeur - w) / 2, y), XStringFormats.TopLeft);
    }

    private static XFont F(double t, bool gras = false)
    {
        // Size in tenths, times two, plus one for bold: 8.5 bold gives 85 × 2 + 1 = 171, and 15
        // regular gives 300. Sizes that differ by less than a tenth share a key.
        int cle = (int)(t * 10) * 2 + (gras ? 1 : 0);
        if (Cache.TryGetValue(cle, out var f)) return f;
        f = new XFont("Arial", t, gras ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        Cache[cle] = f;
        return f;
    }

    // ---------------- utilitaires ----------------
    private static string LibelleEtab(Filtres f) => f.EtablissementId is not null ? f.EtabIntitule : "Tous établissements";

    /// <summary>
    /// Joins the period, the establishment and any status with " · "; the flags leave out parts a
    /// report does not apply.
    /// </summary>
    private static string LibelleFiltres(Filtres f, bool sansPeriode = false, bool sansStatut = false)
    {
        var parts = new List<string>();
        if (!sansPeriode) parts.Add($"période {f.DateDebut:dd/MM/yyyy} → {f.DateFin:dd/MM/yyyy}");
        parts.Add(LibelleEtab(f));
        if (!sansStatut && !string.IsNullOrEmpty(f.Statut)) parts.Add("statut " + f.Statut);
        return string.Join("  ·  ", parts);
    }

    private static bool DansPeriode(string dateIso, DateTime d1, DateTime d2)
    {
        // A date that does not parse counts as inside the period, so its row is kept. Only the
        // date parts are compared, and both bounds are included.
        if (!DateTime.TryParse(dateIso, out var d)) return true;
        return d.Date >= d1.Date && d.Date <= d2.Date;
    }

    /// <summary>
    /// Returns 0 for a date that does not parse, and EtatTeParAnnee drops those rows.
    /// </summary>
    private static int ParseAnnee(string dateIso) => DateTime.TryParse(dateIso, out var d) ? d.Year : 0;

    private static int JoursDepuis(string dateIso)
        => DateTime.TryParse(dateIso, out var d) ? (int)(DateTime.Today - d.Date).TotalDays : -1;

    private static string FormatDate(string s)
    {
        // Text that does not parse is shown as given, and null is shown as empty.
        if (DateTime.TryParse(s, out var d)) return d.ToString("dd/MM/yyyy");
        return s ?? "";
    }

    /// <summary>
    /// Keeps max − 1 characters and adds an ellipsis, so a 70-character name with max 64 prints as
    /// 63 characters plus "…".
    /// </summary>
    private static string Tronquer(string s, int max) => (s ?? "").Length > max ? s![..(max - 1)] + "…" : s ?? "";
}

using System.Text;
using NPOI.SS.UserModel;

namespace ScolarTE.Services;

/// <summary>
/// Lecteur de tableur GÉNÉRIQUE pour les reprises de données.
///
/// Lit un fichier Excel (.xlsx, .xls) ou CSV avec le lecteur embarqué dans
/// l'application : Excel n'a pas à être installé sur le poste.
///
/// Toutes les valeurs sont ramenées en TEXTE.
/// </summary>
internal static class TableurReader
{
    /// <summary>
    /// Lit la première feuille d'un fichier Excel, ou les lignes d'un
    /// CSV. Chaque ligne revient comme un tableau de textes.
    /// </summary>
    public static List<string[]> Lire(string chemin)
    {
        // Any extension other than .csv, including an unknown one, goes to the workbook reader,
        // which will throw if the file is not a workbook.
        var extension = Path.GetExtension(chemin).ToLowerInvariant();
        return extension == ".csv" ? LireCsv(chemin) : LireClasseur(chemin);
    }

    // ------------------------------------------------------------- Excel ---

    private static List<string[]> LireClasseur(string chemin)
    {
        var lignes = new List<string[]>();

        // FileAccess.Read + FileShare.ReadWrite : le fichier peut rester ouvert
        // dans Excel pendant la reprise, sans conflit.
        using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                                        FileShare.ReadWrite);
        // The factory picks the .xls or .xlsx format from the stream content, not from the
        // extension.
        var classeur = WorkbookFactory.Create(flux);
        try
        {
            var feuille = classeur.GetSheetAt(0);

            // LastRowNum is the zero-based index of the last row and is inclusive, hence <=.
            for (var numero = 0; numero <= feuille.LastRowNum; numero++)
            {
                var ligne = feuille.GetRow(numero);
                // A missing row still adds an empty array, so list index N stays sheet row N and
                // later rows keep their numbering.
                if (ligne is null)
                {
                    lignes.Add(Array.Empty<string>());
                    continue;
                }
                // LastCellNum is one past the last cell and is -1 for a row with no cells. The
                // clamp gives an empty array instead of a negative size.
                var nb = Math.Max((int)ligne.LastCellNum, 0);
                var valeurs = new string[nb];
                for (var colonne = 0; colonne < nb; colonne++)
                    valeurs[colonne] = CelluleEnTexte(ligne.GetCell(colonne));
                lignes.Add(valeurs);
            }
        }
        finally
        {
            // Close in finally runs even if reading a row throws. The stream itself is released by
            // the using.
            classeur.Close();
        }
        return lignes;
    }

    /// <summary>
    /// Une cellule Excel en texte, SANS mise en forme.
    ///
    /// FormatAsString() aurait reproduit l'affichage choisi dans le logiciel
    /// d'origine : « 12,50 € », « 01/09/21 », un montant arrondi. On LIT donc
    /// la valeur brute.
    /// </summary>
    private static string CelluleEnTexte(ICell? cellule)
    {
        // Blank, error and unknown cell types also come back as "", so callers cannot tell empty
        // from unreadable.
        if (cellule is null) return "";

        return cellule.CellType switch
        {
            CellType.String  => cellule.StringCellValue ?? "",
            CellType.Numeric => NumeriqueEnTexte(cellule),
            CellType.Boolean => cellule.BooleanCellValue ? "1" : "0",
            CellType.Formula => FormuleEnTexte(cellule),
            _                => "",
        };
    }

    /// <summary>
    /// Un nombre. Si la cellule est MISE EN FORME comme date, Excel la stocke
    /// comme un numéro de série : NumericCellValue brut donnerait donc
    /// « 45536 ». On la convertit en date jj/mm/aaaa.
    /// </summary>
    private static string NumeriqueEnTexte(ICell cellule)
    {
        // Date detection relies on the cell's number format. A date stored as plain General comes
        // back as its serial number.
        if (DateUtil.IsCellDateFormatted(cellule))
        {
            // The date is formatted with the day first, so a numeric date cell and a CSV date
            // written jj/mm/aaaa give the same text.
            var date = DateUtil.GetJavaDate(cellule.NumericCellValue);
            return date.ToString("dd/MM/yyyy");
        }
        // notation invariante : 12.5 et non 12,5, sans séparateur de milliers
        return cellule.NumericCellValue.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Une formule renvoie son RÉSULTAT CALCULÉ MÉMORISÉ, pas la formule
    /// elle-même. Les classeurs regorgent de colonnes calculées
    /// (total d'une ligne, total des pénalités…) : sans ce cas elles seraient
    /// TOUTES perdues. Le classeur n'est jamais recalculé ici.
    /// </summary>
    private static string FormuleEnTexte(ICell cellule)
    {
        // Any failure reading the cached result yields "" instead of aborting the whole import.
        try
        {
            // The cached result type decides which getter is used. Asking for the wrong type would
            // throw.
            return cellule.CachedFormulaResultType switch
            {
                CellType.String  => cellule.StringCellValue ?? "",
                CellType.Numeric => NumeriqueEnTexte(cellule),
                CellType.Boolean => cellule.BooleanCellValue ? "1" : "0",
                _                => "",
            };
        }
        catch
        {
            return "";
        }
    }

    // --------------------------------------------------------------- CSV ---

    private static List<string[]> LireCsv(string chemin)
    {
        var lignes = new List<string[]>();
        // ReadAllLines splits on line breaks first, so a quoted field cannot span lines. An empty
        // line gives a one-element array holding "".
        foreach (var ligne in File.ReadAllLines(chemin))
            lignes.Add(DecouperCsv(ligne));
        return lignes;
    }

    /// <summary>
    /// Découpe une ligne CSV, guillemets compris.
    /// Le PIÈGE est la virgule décimale française : elle n'est pas un
    /// séparateur — le séparateur reconnu est le POINT-VIRGULE.
    /// </summary>
    private static string[] DecouperCsv(string ligne)
    {
        var champs = new List<string>();
        var courant = new StringBuilder();
        var dansGuillemets = false;

        // Quotes only toggle the quoted state and are not kept. A quote in the middle of a field
        // also switches the mode.
        for (var i = 0; i < ligne.Length; i++)
        {
            var c = ligne[i];
            if (c == '"')
            {
                // Only inside quotes does "" stand for one literal quote. Outside quotes, two
                // quotes open and close an empty quoted section.
                if (dansGuillemets && i + 1 < ligne.Length && ligne[i + 1] == '"')
                {
                    courant.Append('"');      // guillemet doublé = un guillemet
                    i++;
                }
                else
                {
                    dansGuillemets = !dansGuillemets;
                }
            }
            else if (c == ';' && !dansGuillemets)
            {
                champs.Add(courant.ToString());
                courant.Clear();
            }
            else
            {
                courant.Append(c);
            }
        }
        // The last field is always added, so a trailing semicolon yields a final empty field and n
        // semicolons always give n+1 fields.
        champs.Add(courant.ToString());
        return champs.ToArray();
    }
}

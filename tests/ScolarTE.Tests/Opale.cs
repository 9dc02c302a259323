/*
 * Builds a small fixture of four semicolon-separated exports, writes them either as CSV text or as
 * single-sheet XLSX workbooks, and hands their paths in a fixed order to
 * ImportService.ImporterTout. The rows include a duplicate identity, a quoted address containing a
 * semicolon, and positive, zero and negative balances, so the import's filtering can be checked.
 */
using System.Text.RegularExpressions;
using NPOI.XSSF.UserModel;
using ScolarTE.Services;

namespace ScolarTE.Tests;

/// <summary>
/// Quatre petits fichiers Op@le écrits par le test : un élève (DUPONT Léa), ses deux
/// responsables, deux créances dues, une soldée et une négative.
/// </summary>
internal static class Opale
{
    /// <summary>
    /// The last row repeats the second row's id under another name.
    /// </summary>
    public const string Ygtia6 =
        "Tiers;Nom complet;Prénom;Statut juridique;Adresse 1;Adresse 2;Adresse 3;Code postal;Ville;Fixe;Travail;Portable;Courriel\n" +
        "1000000001;DUPONT;Léa;;;;;;;;;;\n" +
        "1000000002;DUPONT;Jean;M.;\"3 rue Haute; bât. B\";;;75005;PARIS;;;;jean@exemple.fr\n" +
        "1000000003;MARTIN;Sophie;Mme;8 avenue Basse;;;75006;PARIS;;;;\n" +
        "1000000002;DOUBLON;Jean;;;;;;;;;;\n";

    public const string Ygtid2 =
        "Tiers;Nom complet de la banque;Code BIC;Code IBAN\n" +
        "1000000002;Banque Exemple;BQEXFRPP;FR7612345678901234567890123\n";

    public const string Yelrecb =
        "Elève;Responsable;Etablissement;Etat\n" +
        "1000000001;1000000002;0750001A;Actif\n" +
        "1000000001;1000000003;0750001A;Actif\n";

    /// <summary>
    /// The third and fourth rows carry a zero and a negative balance; the second quotes an amount
    /// written with a thousands space.
    /// </summary>
    public const string Ygpie1 =
        "Référence;Pièce;Objet;Compte;Exercice;Tiers principal;Tiers associé;Solde débit;Montant débit;Echéance;Nom/libellé tiers principal;Prénom/libellé tiers principal;Ets\n" +
        "F2026-001;P1;Demi-pension;70612;2026;1000000001;1000000002;120,50;120,50;15/10/2026;DUPONT;Léa;0750001A\n" +
        "F2026-002;P2;Demi-pension;70612;2026;1000000001;1000000002;\"1 034,00\";1034,00;15/11/2026;DUPONT;Léa;0750001A\n" +
        "F2026-003;P3;Demi-pension;70612;2026;1000000001;1000000002;0,00;80,00;15/09/2026;DUPONT;Léa;0750001A\n" +
        "F2026-004;P4;Avoir;70612;2026;1000000001;1000000002;-12,50;12,50;15/09/2026;DUPONT;Léa;0750001A\n";

    /// <summary>Écrit les quatre fichiers (.csv ou .xlsx) et renvoie leurs chemins.</summary>
    public static string[] Ecrire(string extension = ".csv", string ygpie1 = Ygpie1)
    {
        var dossier = Path.Combine(AppSession.AppFolder, "opale");
        Directory.CreateDirectory(dossier);
        // The array order fixes the path order that Importer passes on by position; each call
        // writes to the same folder and file names, so it replaces the files of any earlier call.
        var fichiers = new[] { ("YGTIA6", Ygtia6), ("YGTID2", Ygtid2), ("YELRECB", Yelrecb), ("YGPIE1", ygpie1) };
        return fichiers.Select(f =>
        {
            var chemin = Path.Combine(dossier, f.Item1 + extension);
            if (extension == ".csv") File.WriteAllText(chemin, f.Item2);
            else EcrireClasseur(chemin, f.Item2);
            return chemin;
        }).ToArray();
    }

    /// <summary>Le même contenu en classeur : les montants y sont des cellules numériques.</summary>
    private static void EcrireClasseur(string chemin, string csv)
    {
        var classeur = new XSSFWorkbook();
        var feuille = classeur.CreateSheet("Export");
        // Trimming the final newline keeps an empty last row out of the sheet.
        var lignes = csv.TrimEnd('\n').Split('\n');
        for (var i = 0; i < lignes.Length; i++)
        {
            var ligne = feuille.CreateRow(i);
            // Splits only on semicolons followed by an even number of quotes, that is, outside
            // quoted fields, so "3 rue Haute; bât. B" stays one cell.
            var champs = Regex.Split(lignes[i], ";(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
            for (var k = 0; k < champs.Length; k++)
            {
                var valeur = champs[k].Trim('"');
                // Text such as "1 034,00" or "-12,50" matches and is stored as a number through
                // Montant.DepuisTexte; dates like "15/10/2026" and ids have no comma and stay
                // text.
                if (Regex.IsMatch(valeur, @"^-?[\d ]+,\d+$")) ligne.CreateCell(k).SetCellValue((double)Montant.DepuisTexte(valeur));
                else ligne.CreateCell(k).SetCellValue(valeur);
            }
        }
        using var flux = File.Create(chemin);
        classeur.Write(flux);
    }

    public static ResultatImport Importer(string[] f) => ImportService.ImporterTout(f[0], f[1], f[2], f[3]);
}

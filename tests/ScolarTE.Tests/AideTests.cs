/*
 * Builds an AideView after initializing AppSession, gathers the Text of the view and of every
 * nested control through the recursive Textes, and checks that the joined text contains each
 * expected heading, the folder, the database names and the version.
 */
using System.Windows.Forms;
using ScolarTE.Forms;

namespace ScolarTE.Tests;

public class AideTests
{
    private static IEnumerable<string> Textes(Control c)
        => new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Textes));

    [Fact]
    public void L_aide_donne_les_emplacements_et_la_version()
    {
        AppSession.Initialize();
        using var aide = new AideView();
        var texte = string.Join("\n", Textes(aide));
        foreach (var attendu in new[] { "Réglages", "Import Op@le", "Rapports", AppSession.AppFolder, "te.db", "annuaire.db", "Sauvegardes", "version " + AppSession.Version })
            Assert.Contains(attendu, texte);
    }
}

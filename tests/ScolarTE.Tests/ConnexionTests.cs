/*
 * Checks authentication: a wrong case in the password, an unknown identifier and an inactive
 * account all give null. It also checks that Passwords.Verify refuses stored strings that are not
 * in its four-part format or that hold invalid Base64.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class ConnexionTests
{
    [Fact]
    public void Connexion_apres_creation_de_l_administrateur()
    {
        Bases.Neuves();
        UserService.CreerUtilisateur("admin", "Marie Martin", "secret", UserService.RoleAdmin);

        var u = UserService.Authentifier("admin", "secret");
        Assert.NotNull(u);
        Assert.True(u!.EstAdministrateur);
        Assert.Equal("Marie Martin", u.NomAffiche);

        Assert.Null(UserService.Authentifier("admin", "Secret"));
        Assert.Null(UserService.Authentifier("inconnu", "secret"));

        u.Actif = false;
        UserService.Modifier(u);
        Assert.Null(UserService.Authentifier("admin", "secret"));
    }

    [Fact]
    public void Une_empreinte_mal_formee_est_refusee()
    {
        Assert.True(Passwords.Verify("secret", Passwords.Hash("secret")));
        Assert.False(Passwords.Verify("secret", "secret"));
        // The salt part contains '-', which is not valid Base64, so Verify catches the
        // FormatException and returns false.
        Assert.False(Passwords.Verify("secret", "PBKDF2$1000$pas-du-base64$AAAA"));
    }
}

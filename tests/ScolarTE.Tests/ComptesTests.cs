/*
 * Runs through the account lifecycle on fresh bases: creation, authentication by identifier and
 * password, password change and deletion. It then checks that CompterAdministrateursActifs counts
 * only administrators that are active.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class ComptesTests
{
    [Fact]
    public void Gestion_des_comptes_utilisateurs()
    {
        Bases.Neuves();
        UserService.CreerUtilisateur("admin", "Marie Martin", "secret", UserService.RoleAdmin);
        UserService.CreerUtilisateur("paul", "Paul Durand", "abcd", UserService.RoleUtilisateur);

        var paul = UserService.Authentifier("paul", "abcd");
        Assert.NotNull(paul);
        Assert.False(paul!.EstAdministrateur);

        UserService.ChangerMotDePasse(paul.Id, "nouveau");
        // After the change, the old password no longer authenticates, and the new one does.
        Assert.Null(UserService.Authentifier("paul", "abcd"));
        Assert.NotNull(UserService.Authentifier("paul", "nouveau"));

        UserService.SupprimerUtilisateur(paul.Id);
        Assert.DoesNotContain(UserService.Lister(), u => u.Identifiant == "paul");
    }

    [Fact]
    public void Seuls_les_administrateurs_actifs_sont_comptes()
    {
        Bases.Neuves();
        UserService.CreerUtilisateur("admin", "Marie Martin", "secret", UserService.RoleAdmin);
        UserService.CreerUtilisateur("admin2", "Jeanne Roux", "secret", UserService.RoleAdmin);
        UserService.CreerUtilisateur("paul", "Paul Durand", "abcd", UserService.RoleUtilisateur);
        // Two administrators and one user give a count of 2; the user-role account is not counted.
        Assert.Equal(2, UserService.CompterAdministrateursActifs());

        var admin2 = UserService.Lister().Single(u => u.Identifiant == "admin2");
        admin2.Actif = false;
        UserService.Modifier(admin2);
        // Deactivating one administrator through Modifier lowers the count from 2 to 1.
        Assert.Equal(1, UserService.CompterAdministrateursActifs());
    }
}

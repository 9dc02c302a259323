/*
 * Manages the utilisateurs table: account creation with a hashed password, login checks, listing,
 * edits, password changes, deletion and a count of active administrators. Each method opens its
 * own connection through Db.OpenTe and runs a single statement, so calls share no state beyond the
 * table itself. Roles are stored as the two string constants, and rows with a NULL role read back
 * as RoleUtilisateur.
 */
using Microsoft.Data.Sqlite;
using ScolarTE.Data;

namespace ScolarTE.Services;

internal sealed class Utilisateur
{
    public long Id { get; set; }
    public string Identifiant { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Role { get; set; } = UserService.RoleUtilisateur;
    public bool Actif { get; set; } = true;
    /// <summary>
    /// Exact, case-sensitive comparison with RoleAdmin; any other role string counts as
    /// non-administrator.
    /// </summary>
    public bool EstAdministrateur => Role == UserService.RoleAdmin;
    /// <summary>
    /// Falls back to Identifiant when Nom is null, empty or only whitespace.
    /// </summary>
    public string NomAffiche => string.IsNullOrWhiteSpace(Nom) ? Identifiant : Nom;
}

internal static class UserService
{
    public const string RoleAdmin = "Administrateur";
    public const string RoleUtilisateur = "Utilisateur";

    public static bool HasAnyUser()
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM utilisateurs;";
        // Any row counts, whether the account is active or not.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    public static void CreerUtilisateur(string identifiant, string nom, string motDePasse, string role)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // New accounts are always inserted as active; role is stored as given, without checking it
        // against the two constants.
        cmd.CommandText = @"INSERT INTO utilisateurs (identifiant, mot_de_passe_hash, nom, role, actif)
              VALUES ($id, $hash, $nom, $role, 1);";
        cmd.Parameters.AddWithValue("$id", identifiant);
        cmd.Parameters.AddWithValue("$hash", Passwords.Hash(motDePasse));
        cmd.Parameters.AddWithValue("$nom", nom);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.ExecuteNonQuery();
    }

    public static Utilisateur? Authentifier(string identifiant, string motDePasse)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT id, identifiant, mot_de_passe_hash, nom, role, actif
              FROM utilisateurs WHERE identifiant = $id;";
        cmd.Parameters.AddWithValue("$id", identifiant);
        using var r = cmd.ExecuteReader();
        // An unknown identifier, an inactive account and a wrong password all return null, so
        // callers cannot tell which case occurred.
        if (!r.Read()) return null;
        var actif = r.GetInt64(5) != 0;
        // The active flag is checked before the password, so an inactive account returns before
        // Passwords.Verify is called.
        if (!actif) return null;
        var hash = r.GetString(2);
        if (!Passwords.Verify(motDePasse, hash)) return null;
        return new Utilisateur
        {
            Id = r.GetInt64(0),
            Identifiant = r.GetString(1),
            Nom = Db.Str(r, 3),
            Role = r.IsDBNull(4) ? RoleUtilisateur : r.GetString(4),
            Actif = actif,
        };
    }

    public static List<Utilisateur> Lister()
    {
        var res = new List<Utilisateur>();
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // The hash column is not selected, so listed users carry no password data.
        cmd.CommandText = "SELECT id, identifiant, nom, role, actif FROM utilisateurs ORDER BY nom, identifiant;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            res.Add(new Utilisateur
            {
                Id = r.GetInt64(0),
                Identifiant = r.GetString(1),
                Nom = Db.Str(r, 2),
                Role = r.IsDBNull(3) ? RoleUtilisateur : r.GetString(3),
                Actif = r.GetInt64(4) != 0,
            });
        return res;
    }

    public static void Modifier(Utilisateur u)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // Identifiant and the password hash are left unchanged; only name, role and active flag
        // are rewritten, for the row matching u.Id.
        cmd.CommandText = "UPDATE utilisateurs SET nom=$nom, role=$role, actif=$actif WHERE id=$id;";
        cmd.Parameters.AddWithValue("$nom", u.Nom);
        cmd.Parameters.AddWithValue("$role", u.Role);
        cmd.Parameters.AddWithValue("$actif", u.Actif ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", u.Id);
        cmd.ExecuteNonQuery();
    }

    public static void ChangerMotDePasse(long id, string nouveauMotDePasse)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE utilisateurs SET mot_de_passe_hash=$hash WHERE id=$id;";
        cmd.Parameters.AddWithValue("$hash", Passwords.Hash(nouveauMotDePasse));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static void SupprimerUtilisateur(long id)
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM utilisateurs WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Renvoie le nombre d'administrateurs actifs.
    /// </summary>
    public static int CompterAdministrateursActifs()
    {
        using var cn = Db.OpenTe();
        using var cmd = cn.CreateCommand();
        // Counts only rows whose role equals RoleAdmin exactly and whose actif flag is 1.
        cmd.CommandText = "SELECT COUNT(*) FROM utilisateurs WHERE role = $role AND actif = 1;";
        cmd.Parameters.AddWithValue("$role", RoleAdmin);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}

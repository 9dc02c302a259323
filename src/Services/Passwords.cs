using System.Security.Cryptography;

namespace ScolarTE.Services;

/// <summary>
/// Empreintes de mots de passe : PBKDF2 (HMAC-SHA256) salé et itéré, fourni par le
/// framework. Format stocké : « PBKDF2$itérations$sel$empreinte » (sel et empreinte en Base64).
/// </summary>
internal static class Passwords
{
    private const string Prefixe = "PBKDF2";
    private const int Iterations = 100_000;
    private const int TailleSel = 16;
    private const int TailleEmpreinte = 32;

    public static string Hash(string motDePasse)
    {
        var sel = new byte[TailleSel];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sel);
        var empreinte = Deriver(motDePasse, sel, Iterations, TailleEmpreinte);
        return $"{Prefixe}${Iterations}${Convert.ToBase64String(sel)}${Convert.ToBase64String(empreinte)}";
    }

    /// <summary>Vrai seulement pour le mot de passe qui a produit l'empreinte ; faux si elle est mal formée.</summary>
    public static bool Verify(string motDePasse, string stocke)
    {
        var parties = (stocke ?? "").Split('$');
        if (parties.Length != 4 || parties[0] != Prefixe) return false;
        if (!int.TryParse(parties[1], out var iterations) || iterations <= 0) return false;
        byte[] sel, attendue;
        try
        {
            sel = Convert.FromBase64String(parties[2]);
            attendue = Convert.FromBase64String(parties[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (sel.Length == 0 || attendue.Length == 0) return false;

        var calculee = Deriver(motDePasse ?? "", sel, iterations, attendue.Length);
        // Comparaison en temps constant : la durée ne dit pas combien d'octets concordent.
        var ecart = 0;
        for (var i = 0; i < attendue.Length; i++) ecart |= attendue[i] ^ calculee[i];
        return ecart == 0;
    }

    private static byte[] Deriver(string motDePasse, byte[] sel, int iterations, int taille)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(motDePasse, sel, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(taille);
    }
}

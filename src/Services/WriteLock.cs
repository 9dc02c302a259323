using System.Text;

namespace ScolarTE.Services;

/// <summary>
/// Verrou d'écriture (rédacteur unique) sur le fichier te.lock posé à côté de te.db.
/// La première instance qui le prend y inscrit son nom et devient le rédacteur ; les
/// suivantes passent en lecture seule et lisent ce nom. Le verrou appartient au processus :
/// il tombe avec lui, ou à Dispose.
/// </summary>
internal sealed class WriteLock : IDisposable
{
    /// <summary>
    /// Octet verrouillé, loin après le nom inscrit : sous Windows une plage verrouillée ne se lit
    /// plus, et les autres instances doivent pouvoir lire le nom du détenteur.
    /// </summary>
    private const long PositionVerrou = 1L << 20;

    private FileStream? _flux;

    public bool IsHeld => _flux != null;
    public string? HolderName { get; }

    private WriteLock(FileStream? flux, string? holderName)
    {
        _flux = flux;
        HolderName = holderName;
    }

    /// <summary>
    /// Renvoie toujours un verrou : détenu si cette instance devient le rédacteur, sinon non
    /// détenu, avec le nom inscrit par le détenteur.
    /// </summary>
    public static WriteLock TryAcquire(string path, string holderName)
    {
        FileStream? flux = null;
        try
        {
            // FileShare.Read : Windows refuse un second accès en écriture ; Mono ne l'impose qu'au
            // sein du processus. Lock est imposé entre processus, sous Windows comme sous Mono.
            flux = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            flux.Lock(PositionVerrou, 1);
        }
        catch (Exception)
        {
            flux?.Dispose();
            return new WriteLock(null, LireDetenteur(path));
        }

        var octets = Encoding.UTF8.GetBytes(holderName);
        flux.SetLength(0);
        flux.Write(octets, 0, octets.Length);
        flux.Flush();
        return new WriteLock(flux, holderName);
    }

    private static string? LireDetenteur(string path)
    {
        try
        {
            using var flux = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var lecteur = new StreamReader(flux, Encoding.UTF8);
            var nom = lecteur.ReadToEnd().Trim('\0', ' ', '\r', '\n');
            return nom.Length > 0 ? nom : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_flux == null) return;
        try { _flux.Unlock(PositionVerrou, 1); } catch (IOException) { }
        _flux.Dispose();
        _flux = null;
    }
}

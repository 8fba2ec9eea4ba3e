using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Quatezo.Core;

/// <summary>
/// Keys kept in files under a folder, one file per name, each encrypted for the current Windows user.
/// A value is written to a temporary file first and then moved over the old one.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedKeyStore : IKeyStore
{
    /// <summary>
    /// The same entropy must be used to protect and unprotect; changing it makes every stored file
    /// unreadable, and Load then returns null.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("quatezo-e2ee-store-v1");

    private string folder;

    public ProtectedKeyStore(string folder) => this.folder = folder;

    public string? Load(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return null;
        try
        {
            // A file that cannot be decrypted, for example one written by another Windows user,
            // reads as absent rather than throwing.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Purpose,
                DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException) { return null; }
    }

    public bool Save(string name, string value)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = PathOf(name);
            var partial = path + ".part";
            File.WriteAllBytes(partial, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Purpose,
                DataProtectionScope.CurrentUser));
            // The move replaces the old file in one step, so a failed write leaves the previous
            // value in place; a failure can leave the .part file behind.
            File.Move(partial, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The file name is the SHA-256 of the key name in lowercase hex, so any key name, with slashes
    /// or other path characters, maps to a fixed 64-character name inside the folder.
    /// </summary>
    private string PathOf(string name) =>
        Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant() + ".bin");
}

/// <summary>
/// Keys kept in memory only; nothing survives a restart.
/// </summary>
public sealed class MemoryKeyStore : IKeyStore
{
    private readonly Dictionary<string, string> values = new();

    /// <summary>
    /// Both methods lock the dictionary, since Dictionary is not safe for concurrent use.
    /// </summary>
    public string? Load(string name) { lock (values) return values.GetValueOrDefault(name); }

    public bool Save(string name, string value)
    {
        lock (values) values[name] = value;
        return true;
    }
}

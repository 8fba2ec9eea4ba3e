using System.Text.Json;

namespace Quatezo.Core;

/// One slice of media — photos, videos, audio or stickers — and the part of it saved
/// inside the account. Hiding never erases a received file: it is a list of stable
/// identities of files that the view leaves out; keeping a file copies it into the
/// saved folder — the part inside the account the person manages.
public sealed class MediaLibrary
{
    /// <summary>
    /// One lock shared by every library, since several types write the same captions file.
    /// </summary>
    static readonly object Gate = new();
    readonly string chatFolder;
    readonly string hiddenPath;
    readonly string captionsPath;
    public MediaLibrary(string mediaFolder, string type)
    {
        chatFolder = Path.Combine(mediaFolder, type);
        hiddenPath = Path.Combine(mediaFolder, type + "-hidden.json");
        // Captions live beside all types in one file, keyed by identity, so every type's library
        // reads and rewrites the same map.
        captionsPath = Path.Combine(mediaFolder, "captions.json");
        SavedFolder = Path.Combine(mediaFolder, type + "-saved");
    }
    /// The kept files: copies the person makes out of received media, inside the account.
    public string SavedFolder { get; }
    /// Whether the file is a kept copy in the saved folder.
    public bool IsSaved(string path) =>
        string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!), Path.GetFullPath(SavedFolder),
            StringComparison.OrdinalIgnoreCase);
    /// Everything of the type: kept files first, then the chat's received copies
    /// (hidden ones among those left out) — each file shows once, by identity.
    public IReadOnlyList<string> All()
    {
        var hidden = Hidden();
        var seen = new HashSet<string>();
        // Saved files come first so that, when a kept copy and its received original share an
        // identity, the set keeps the kept one.
        return Files(SavedFolder).Concat(Files(chatFolder))
            .Where(path => (IsSaved(path) || !hidden.Contains(Identity(path))) && seen.Add(Identity(path)))
            .ToList();
    }
    /// The same list narrowed by a query over file names and captions.
    public IReadOnlyList<string> Matching(IReadOnlyList<string> all, string query)
    {
        var wanted = query.Trim().ToLowerInvariant();
        // A blank or all-space query returns the same list instance rather than a copy.
        if (wanted.Length == 0) return all;
        var captions = Captions();
        return all.Where(p => Path.GetFileNameWithoutExtension(p).ToLowerInvariant().Contains(wanted)
            || captions.GetValueOrDefault(Identity(p), "").ToLowerInvariant().Contains(wanted)).ToList();
    }
    /// Copies a file into the saved folder; false when the copy fails.
    public bool Save(string path)
    {
        Directory.CreateDirectory(SavedFolder);
        var identity = Identity(path);
        // Comparing by content identity means a renamed or moved copy of the same bytes is not
        // copied twice.
        if (Files(SavedFolder).Any(p => Identity(p) == identity)) return true; //already kept
        try
        {
            // Copy without overwrite throws IOException when a different file of the same name is
            // already there, which reports false.
            File.Copy(path, Path.Combine(SavedFolder, Path.GetFileName(path)));
            lock (Gate)
                Write(hiddenPath, Hidden().Where(h => h != identity).ToList()); //a kept file is no longer hidden
            return true;
        }
        catch (IOException) { return false; }
    }
    /// Withdraws a file from the view: a kept copy is deleted from the saved folder,
    /// and the file's identity is remembered as hidden either way.
    public void Remove(string path)
    {
        var identity = Identity(path);
        if (IsSaved(path))
            try { File.Delete(path); } catch (IOException) { } //forgotten: no longer saved, and gone from the list
        lock (Gate)
        {
            var hidden = Hidden();
            // Writing only when the identity is new leaves the file untouched on a repeated
            // remove.
            if (hidden.Add(identity)) Write(hiddenPath, hidden.ToList());
        }
    }
    /// A person's label for a file, what the viewer reads as its caption.
    public string Caption(string path) => Captions().GetValueOrDefault(Identity(path), "");
    /// Sets (or, with a blank text, clears) a file's caption.
    public void SetCaption(string path, string caption)
    {
        lock (Gate)
        {
            var captions = Captions();
            var trimmed = caption.Trim();
            if (trimmed.Length == 0) captions.Remove(Identity(path));
            else captions[Identity(path)] = trimmed;
            Write(captionsPath, captions);
        }
    }
    /// A file's identity, stable across moves and renames — the saved copy carries
    /// the original's identity — derived from a hash of its content; the file name
    /// when the file cannot be read.
    public static string Identity(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            // The first 16 bytes of the hash give 32 hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file), 0, 16).ToLowerInvariant();
        }
        catch (IOException)
        {
            // Only IOException falls back to the name; other failures, such as access denied,
            // still throw.
            return Path.GetFileName(path);
        }
    }
    static IEnumerable<string> Files(string folder) =>
        Directory.Exists(folder)
            ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName)
            : [];
    HashSet<string> Hidden() => Read<List<string>>(hiddenPath)?.ToHashSet() ?? [];
    Dictionary<string, string> Captions() => Read<Dictionary<string, string>>(captionsPath) ?? new();
    static T? Read<T>(string path) where T : class
    {
        // A missing, unreadable or malformed file reads as null, which callers turn into an empty
        // set or map.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
    static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } //a remembered choice that could not be written
    }
}

using System.Text.Json;

namespace Quatezo.App;

/// <summary>
/// The app's settings, kept as one JSON object next to the log.
/// </summary>
internal static class AppSettings
{
    private static readonly string FilePath = Path.Combine(AppLog.Folder, "settings.json");

    private static Dictionary<string, JsonElement> Read()
    {
        try
        {
            // A missing or unreadable file reads as no settings, so every value has its default.
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static T Get<T>(string key, T fallback)
    {
        if (!Read().TryGetValue(key, out var v)) return fallback;
        try { return v.Deserialize<T>() ?? fallback; }
        catch (JsonException) { return fallback; }
    }

    private static void Set<T>(string key, T value)
    {
        var all = Read();
        all[key] = JsonSerializer.SerializeToElement(value);
        try
        {
            Directory.CreateDirectory(AppLog.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (IOException e) { AppLog.Write("settings: " + e.Message); }
    }

    /// <summary>The server address the user entered; empty means the default server.</summary>
    public static string ConnectionAddress { get => Get("connection.address", ""); set => Set("connection.address", value); }
    public static string ConnectionTransport { get => Get("connection.transport", "auto"); set => Set("connection.transport", value); }
    public static bool SkipTls { get => Get("connection.skip_tls", false); set => Set("connection.skip_tls", value); }
    /// <summary>Whether startup signs in again with the stored session.</summary>
    public static bool AutoConnect { get => Get("connection.auto", true); set => Set("connection.auto", value); }
    /// <summary>The interface language; empty means the system's.</summary>
    public static string Language { get => Get("language", ""); set => Set("language", value); }

    /// <summary>The emoji picked last, most recent first (EmojiCatalog.NoteUsed keeps the list).</summary>
    public static IReadOnlyList<string> RecentEmoji { get => Get<string[]>("emoji.recent", []); set => Set("emoji.recent", value.ToArray()); }

    /// <summary>The ECH config last exported by a server (by host name); empty bootstraps a new one.</summary>
    public static string EchConfig(string name) => Get("ech." + name, "");
    public static void SetEchConfig(string name, string config) => Set("ech." + name, config);
}

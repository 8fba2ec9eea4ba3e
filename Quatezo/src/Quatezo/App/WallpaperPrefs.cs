using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Quatezo.Core;

namespace Quatezo.App;

// Which wallpaper a chat should have — per chat, not one for the whole client, with a
// default stored under an empty key for chats that have chosen nothing.
internal static class WallpaperPrefs
{
    private static readonly string FilePath = Path.Combine(AppLog.Folder, "wallpapers.json");
    private const string DefaultKey = "";

    private static Dictionary<string, string> Read()
    {
        try
        {
            // A missing, unreadable or corrupt file reads as no choices at all. A JSON null does
            // too.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static void Write(Dictionary<string, string> all)
    {
        try
        {
            // The folder is created first, because the first write may come before anything else
            // has made it.
            Directory.CreateDirectory(AppLog.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (IOException) { /* losing this only resets a preference, never a conversation */ }
    }

    // The chat's own choice, if it has made one.
    public static string? Own(string chat)
        => Read().GetValueOrDefault(chat);

    public static void SetOwn(string chat, string? id)
    {
        var all = Read();
        // A null id removes the chat's entry, so the chat falls back to the default and does not
        // store an empty choice.
        if (id is null) all.Remove(chat);
        else all[chat] = id;
        Write(all);
    }

    // The picture actually shown: the chat's own choice, or — if the chat has chosen
    // nothing — the default.
    public static ChatWallpaper Shown(string chat)
    {
        var all = Read();
        // The chat's own entry wins. The empty key is used only when the chat has none, and if
        // neither exists, ChatWallpaper.Of receives null.
        return ChatWallpaper.Of(all.GetValueOrDefault(chat) ?? all.GetValueOrDefault(DefaultKey));
    }
}

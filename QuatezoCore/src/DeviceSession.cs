using System.Text.Json;

namespace Quatezo.Core;

/// <summary>One signed-in session of the account, as <see cref="QuatezoClient.Sessions"/> lists it.</summary>
public sealed record DeviceSession(string Id, string Label, bool Current)
{
    /// <summary>
    /// The sessions of a Sessions() reply ({"sessions":[{"session_id","label","current",...}]}); null when
    /// there is no reply, so a failed read is not shown as "no devices".
    /// </summary>
    public static IReadOnlyList<DeviceSession>? Parse(string? json)
    {
        if (json == null) return null;
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("sessions", out var sessions)) return [];
        return sessions.EnumerateArray()
            .Select(s => new DeviceSession(s.Str("session_id") ?? "", s.Str("label") ?? "",
                s.TryGetProperty("current", out var current) && current.ValueKind == JsonValueKind.True))
            .ToList();
    }
}

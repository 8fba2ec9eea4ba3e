using System.Text.Json;
using SysText = System.Text.Encodings.Web.JavaScriptEncoder;

namespace Quatezo.Core;

internal static class Wire
{
    /// <summary>
    /// Relaxed escaping leaves characters such as '&lt;' and non-ASCII text unescaped in the
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = SysText.UnsafeRelaxedJsonEscaping };
}

public static class JsonText
{
    /// <summary>A string member of a JSON object, null when absent or not a string.</summary>
    public static string? Str(this JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}

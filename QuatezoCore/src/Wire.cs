using System.Text.Json;
using System.Text.Encodings.Web;

namespace Quatezo.Core;

internal static class Wire
{
    /// <summary>
    /// Relaxed escaping leaves characters such as '&lt;' and non-ASCII text unescaped in the
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

public static class JsonText
{
    /// <summary>A string member of a JSON object, null when absent or not a string.</summary>
    public static string? Str(this JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}

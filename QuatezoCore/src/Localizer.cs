using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quatezo.Core;

/// <summary>
/// Interface text from per-language JSON files, English underneath the chosen language.
/// </summary>
public sealed class Localizer
{
    private readonly Dictionary<string, JsonElement> strings = new();

    /// <summary>The language this localizer was made for.</summary>
    public string Language { get; }

    public Localizer(string folder, string language)
    {
        Language = language;
        // English underneath, the chosen language over it: a key one file has not caught up with still
        // shows, in English, instead of showing its own raw key.
        foreach (var code in new[] { "en", language }.Distinct())
        {
            var path = Path.Combine(folder, code + ".json");
            if (!File.Exists(path)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // The element outlives its document, so copy it out first.
                foreach (var p in doc.RootElement.EnumerateObject())
                    strings[p.Name] = p.Value.Clone();
            }
            catch (JsonException) { /* an unreadable file shows the keys, the way a missing one does */ }
        }
    }

    /// <summary>
    /// The language a device in a culture gets: the culture's two-letter language when a file for it
    /// exists, English otherwise. The files are per-language, not per-region.
    /// </summary>
    public static string Pick(string folder, System.Globalization.CultureInfo culture)
    {
        var code = culture.TwoLetterISOLanguageName;
        return File.Exists(Path.Combine(folder, code + ".json")) ? code : "en";
    }

    /// <summary>
    /// The text for a key. A value may be a map keyed by plural category, picked by the first integer
    /// argument. A key with no text has its <c>%d</c> / <c>%ld</c> / <c>%@</c> / <c>%1$s</c> placeholders
    /// turned into numbered holes. <c>{{</c> and <c>}}</c> in a value are braces that are meant.
    /// </summary>
    public string T(string key, params object[] args)
    {
        string message;
        if (strings.TryGetValue(key, out var entry))
        {
            if (entry.ValueKind == JsonValueKind.String) message = entry.GetString() ?? key;
            else if (entry.ValueKind == JsonValueKind.Object)
            {
                // Only an int or long picks the plural form; other numeric types, such as double,
                // fall back to "other".
                var count = args.FirstOrDefault(a => a is int or long);
                if (count != null && Form(entry, Category(Language, Convert.ToInt64(count, System.Globalization.CultureInfo.InvariantCulture))) is { } picked)
                    message = picked;
                else message = Form(entry, "other") ?? key;
            }
            else message = Fallback(key);
        }
        else message = Fallback(key);
        // With no arguments string.Format is skipped, so doubled braces are undone by hand to give
        // the same text Format would.
        return args.Length == 0 ? message.Replace("{{", "{").Replace("}}", "}")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, message, args);
    }

    private static string? Form(JsonElement forms, string category) =>
        forms.TryGetProperty(category, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// The CLDR plural category a count is in for a language. A count in a category the value has no form
    /// for is shown in <c>other</c> (<see cref="T"/>).
    /// </summary>
    public static string Category(string language, long count)
    {
        // The rules use the absolute value, so -1 and 1 fall in the same category.
        var n = Math.Abs(count);
        var m10 = n % 10;
        var m100 = n % 100;
        return language switch
        {
            // East Slavic: 1, 21, 31, 41, 51, 61, ... but not 11
            "ru" or "uk" or "be" => m10 == 1 && m100 != 11 ? "one"
                : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many",
            // Polish: 1, then 2-4 outside the teens, then the rest
            "pl" => n == 1 ? "one" : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many",
            // Arabic: singular, dual, the 3-10 group, the 11-99 group, and everything else
            "ar" => n switch { 0 => "zero", 1 => "one", 2 => "two",
                _ => m100 is >= 3 and <= 10 ? "few" : m100 >= 11 ? "many" : "other" },
            // Hebrew: 1, 2, and the rest
            "he" => n == 1 ? "one" : n == 2 ? "two" : "other",
            // Portuguese, Hindi, French, Persian: 0 and 1 together
            "pt" or "hi" or "fr" or "fa" => n <= 1 ? "one" : "other",
            // No plural marking at all; one category is all they use
            "ja" or "ko" or "zh" or "vi" or "id" => "other",
            // German, Dutch, Spanish and the rest: 1 is one, the rest other
            _ => n == 1 ? "one" : "other",
        };
    }

    private static string Fallback(string key)
    {
        var n = 0;
        // Braces already in the key are doubled first so string.Format shows them literally; each
        // placeholder then becomes the next hole in order, so "%d of %@" becomes "{0} of {1}" and
        // any "1$" position is ignored.
        return Regex.Replace(key.Replace("{", "{{").Replace("}", "}}"), "%(\\d+\\$)?(lld|ld|d|@|f|s)",
            _ => "{" + n++ + "}");
    }
}

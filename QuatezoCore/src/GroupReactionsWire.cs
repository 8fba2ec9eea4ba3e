using System.Text.Json.Serialization;

namespace Quatezo.Core;

/// <summary>
/// Групповая строка реакций и голосований для одного сообщения: счётчики реакций, свои реакции,
/// счётчики голосов и свои голоса. Протокол Desktop только принимает и отображает.
/// </summary>
public sealed record GroupReactionsWire(
    [property: JsonPropertyName("message_id")] string MessageId,
    [property: JsonPropertyName("counts")] Dictionary<string, long>? Counts = null,
    [property: JsonPropertyName("mine")] IReadOnlyList<string>? Mine = null,
    [property: JsonPropertyName("votes")] IReadOnlyList<long>? Votes = null,
    [property: JsonPropertyName("my_votes")] IReadOnlyList<int>? MyVotes = null);

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quatezo.Core;

/// <summary>
/// Тонкий DTO одного элемента <c>group.info</c>: имя комнаты вида <c>g.&lt;id&gt;</c>, тип группы,
/// роль текущего пользователя, счётчик участников и настройки группы.
/// </summary>
/// <param name="RoomId">Токен группы — <c>g.&lt;id&gt;</c>.</param>
/// <param name="Type">Тип группы, например <c>private</c> или <c>public</c>.</param>
/// <param name="Role">Роль текущего пользователя в группе.</param>
/// <param name="Name">Отображаемое имя.</param>
/// <param name="Desc">Описание группы.</param>
/// <param name="Owner">Обычный пользовательский id владельца.</param>
/// <param name="Members">Число участников группы.</param>
/// <param name="Notify">Настройка уведомлений для текущего пользователя.</param>
/// <param name="Access">Настройка доступа к группе.</param>
/// <param name="AddBy">Кто может добавлять участников.</param>
/// <param name="Forward">Настройка пересылки в группу.</param>
/// <param name="Avatar">Аватар группы.</param>
/// <param name="E2E">Признак сквозного шифрования группы; <c>null</c>, если поле не пришло.</param>
public sealed record GroupInfo(
    [property: JsonPropertyName("room_id")] string RoomId,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("desc")] string? Desc = null,
    [property: JsonPropertyName("owner")] string? Owner = null,
    [property: JsonPropertyName("members")] int? Members = null,
    [property: JsonPropertyName("notify")] bool? Notify = null,
    [property: JsonPropertyName("access")] string? Access = null,
    [property: JsonPropertyName("add_by")] string? AddBy = null,
    [property: JsonPropertyName("forward")] string? Forward = null,
    [property: JsonPropertyName("avatar")] GroupAvatarWire? Avatar = null,
    [property: JsonPropertyName("e2e")] bool? E2E = null,
    // Своя визитка в группе.
    [property: JsonPropertyName("card")] string? Card = null)
{
    /// <summary>Разбирает массив DTO; битые элементы и записи без <c>room_id</c> пропускаются.</summary>
    public static IReadOnlyList<GroupInfo> List(JsonElement array)
    {
        // Any non-array value, including null or undefined, gives an empty list instead of letting
        // EnumerateArray throw InvalidOperationException.
        if (array.ValueKind != JsonValueKind.Array) return Array.Empty<GroupInfo>();

        var result = new List<GroupInfo>();
        foreach (var element in array.EnumerateArray())
        {
            // Each element is parsed on its own, so one malformed entry never drops the others.
            // Only JsonException is caught; any other exception still propagates.
            try
            {
                var info = JsonSerializer.Deserialize<GroupInfo>(element, GroupJson.Options);
                // The pattern rejects a null result (a JSON null element), a null RoomId (room_id
                // absent) and an empty room_id, so every returned entry has a non-empty room id.
                if (info is { RoomId.Length: > 0 }) result.Add(info);
            }
            catch (JsonException)
            {
                // Пропускаем запись, которую клиент не может разобрать; UI работает с остальными предсказуемо.
            }
        }

        // Entries keep their input order. For example, with 5 elements where one is broken and one
        // has no room_id, 3 entries come back.
        return result;
    }
}

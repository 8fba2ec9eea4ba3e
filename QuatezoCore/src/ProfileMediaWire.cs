namespace Quatezo.Core;

/// <summary>
/// The profile-media requests of one client, as ProfileMedia sends them. Each returns the
/// request id, or null when it could not be sent; answers arrive on ProfileMediaResult.
/// </summary>
public sealed class ProfileMediaWire(
    Func<byte[], string?> put,
    Func<string, string?> delete,
    Func<IReadOnlyList<string>, string?> reorder,
    Func<string, string, string?> get,
    Func<string, IReadOnlyList<string>, string?> getThumbs)
{
    public string? Put(byte[] data) => put(data);
    public string? Delete(string id) => delete(id);
    public string? Reorder(IReadOnlyList<string> ids) => reorder(ids);
    public string? Get(string user, string id) => get(user, id);
    public string? GetThumbs(string user, IReadOnlyList<string> ids) => getThumbs(user, ids);
}

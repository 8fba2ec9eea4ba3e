using System.Text.Json;
using System.Text.Json.Nodes;
using Quatezo.Core.Store;

namespace Quatezo.Core;

/// <summary>
/// Other users' profiles, cached in peer_profiles with their avatar pictures. Every public method
/// and both result handlers take the database object as the one lock, as Contacts does.
/// </summary>
public sealed class PeerProfiles
{
    // A copy checked this recently is used without asking again unless a load is forced
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);

    readonly QuatezoClient client;
    readonly Database db;
    readonly string self;
    // Peers asked for and not answered yet, so redrawing a list does not ask again
    readonly HashSet<string> asking = [];
    // Avatar requests in flight, by request id, with the peer they are for
    readonly Dictionary<string, string> avatarAsks = [];

    /// <summary>A peer's cached profile or picture changed; the argument is the peer.</summary>
    public event Action<string>? Changed;

    public PeerProfiles(QuatezoClient client, Database db, string self)
    {
        this.client = client;
        this.db = db;
        this.self = self;
        client.ProfileResult += json =>
        {
            try { OnProfile(json); } catch (Exception) { }
        };
        client.AvatarResult += (json, image) =>
        {
            try { OnAvatar(json, image); } catch (Exception) { }
        };
    }

    /// <summary>
    /// Asks for a peer's profile: in full when forced or not cached, otherwise, once the copy is
    /// stale, by its revision so the server answers only if it changed.
    /// </summary>
    public void Load(string peer, bool force)
    {
        lock (db)
        {
            if (peer == self || (!force && asking.Contains(peer))) return;
            var row = Row(peer);
            if (!force && row is { } r && Now() - r.CheckedAt < (long)Fresh.TotalMilliseconds) return;
            var req = force || row == null
                ? client.GetProfile(peer, 0)
                : client.GetProfiles(new JsonObject { [peer] = Rev(row.Value.Json) }.ToJsonString());
            if (req != null) asking.Add(peer);
        }
    }

    /// <summary>The cached profile of a peer with its picture, or null before the first answer.</summary>
    public ProfileDraft? Find(string peer)
    {
        lock (db)
        {
            using var cmd = db.Command("SELECT json, avatar FROM peer_profiles WHERE username = $u", ("$u", peer));
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            using var doc = JsonDocument.Parse(reader.GetString(0));
            return ProfileDraft.FromView(doc.RootElement, reader.IsDBNull(1) ? null : (byte[])reader[1]);
        }
    }

    /// <summary>The accounts a chat's history is held with: a chat is with one peer.</summary>
    public IReadOnlyList<string> ChatPeers(string peer) => [peer];

    private void OnProfile(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var o = doc.RootElement;
        var changed = new List<string>();
        lock (db)
        {
            switch (JsonText.Str(o, "op"))
            {
                case "result" when o.TryGetProperty("profile", out var p):
                    Store(p, changed);
                    break;
                case "results":
                    foreach (var each in ProfileDraft.Items(o, "profiles")) Store(each, changed);
                    // Unchanged copies count as checked now; missing accounts are only no longer asked for
                    foreach (var name in ProfileDraft.Items(o, "unchanged").Select(n => n.GetString()).OfType<string>())
                    {
                        asking.Remove(name);
                        Exec("UPDATE peer_profiles SET checkedAt = $t WHERE username = $u", ("$t", Now()), ("$u", name));
                    }
                    foreach (var name in ProfileDraft.Items(o, "missing").Select(n => n.GetString()).OfType<string>())
                        asking.Remove(name);
                    break;
                case "error" when JsonText.Str(o, "username") is { } name:
                    asking.Remove(name);
                    break;
            }
        }
        foreach (var name in changed) Changed?.Invoke(name);
    }

    private void Store(JsonElement p, List<string> changed)
    {
        // Our own profile is OwnProfile's
        if (JsonText.Str(p, "username") is not { } name || name == self) return;
        asking.Remove(name);
        var old = Row(name);
        p.TryGetProperty("avatar", out var av);
        var photo = JsonText.Str(av, "kind") is "photo" or "gif";
        // A picture is kept until its replacement arrives; without a picture none is kept
        Exec("""
            INSERT INTO peer_profiles (username, json, checkedAt) VALUES ($u, $j, $t)
            ON CONFLICT(username) DO UPDATE SET json = $j, checkedAt = $t, avatar = CASE WHEN $keep THEN avatar END
            """, ("$u", name), ("$j", p.GetRawText()), ("$t", Now()), ("$keep", photo));
        if (photo && (old is not { HasAvatar: true } o || AvatarRev(o.Json) != AvatarRev(p.GetRawText()))
            && client.GetAvatar(name) is { } req)
            avatarAsks[req] = name;
        changed.Add(name);
    }

    private void OnAvatar(string json, byte[] image)
    {
        using var doc = JsonDocument.Parse(json);
        var req = JsonText.Str(doc.RootElement, "req_id");
        string peer;
        lock (db)
        {
            if (req == null || !avatarAsks.Remove(req, out var asked)) return;   // not ours
            peer = asked;
            if (JsonText.Str(doc.RootElement, "op") != "avatar" || image.Length == 0) return;
            Exec("UPDATE peer_profiles SET avatar = $a WHERE username = $u", ("$a", image), ("$u", peer));
        }
        Changed?.Invoke(peer);
    }

    private (string Json, long CheckedAt, bool HasAvatar)? Row(string peer)
    {
        using var cmd = db.Command("SELECT json, checkedAt, avatar IS NOT NULL FROM peer_profiles WHERE username = $u", ("$u", peer));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? (reader.GetString(0), reader.GetInt64(1), reader.GetBoolean(2)) : null;
    }

    private static long Rev(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("rev", out var r) && r.TryGetInt64(out var v) ? v : 0;
    }

    private static long AvatarRev(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("avatar", out var av) && av.ValueKind == JsonValueKind.Object
            && av.TryGetProperty("rev", out var r) && r.TryGetInt64(out var v) ? v : 0;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        using var cmd = db.Command(sql, args);
        cmd.ExecuteNonQuery();
    }
}

using System.Text.Json;

namespace Quatezo.Core;

/// <summary>Your own profile and avatar, for the "Edit profile" screen.</summary>
public sealed class OwnProfile
{
    private readonly QuatezoClient client;
    // Only profile results naming this username are taken as ours
    private readonly string self;
    private readonly object gate = new();
    // The newest profile.result exactly as the server sent it
    private string? view;
    private byte[]? picture;
    private long avatarRev;
    private string? avatarRequest;
    private string? saveRequest;
    // What to do once SetProfile is acknowledged, kept for one op at a time (a bare bool
    // would strand the save if a read or another write slipped in between)
    private Func<string?>? afterSave;

    // A lost reply must not wedge the screen forever
    private static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(60);
    private System.Threading.Timer? saveTimer;

    /// <summary>Whatever was last saved, or null before the first read.</summary>
    public ProfileDraft? Profile { get; private set; }

    /// <summary>True while a write is awaiting the server's verdict.</summary>
    public bool Saving { get; private set; }

    /// <summary>Why the last save failed; cleared as the next one starts.</summary>
    public string? SaveError { get; private set; }

    public event Action? Changed;
    /// <summary>The portrait media handler, attached by whoever owns the screen.</summary>
    public ProfileMedia? Media { get; set; }

    public OwnProfile(QuatezoClient client, string self)
    {
        this.client = client;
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

    public void Refresh() => client.GetProfile(self, 0);

    /// <summary>
    /// Sends the edit. No optimism: the save stays pending until the avatar has
    /// been confirmed too, and Profile changes only when the server echoes it back.
    /// </summary>
    public void Save(ProfileDraft draft)
    {
        lock (gate)
        {
            // A second Save while one is pending is dropped, not queued; the caller sees Saving
            // still true.
            if (Saving) return;
            var clean = draft.Cleaned();
            // A colour-only avatar counts as a photo here, so clearing both photo and colour later
            // sends a delete.
            var hadPhoto = Profile?.Avatar != null || Profile?.AvatarColor != null || picture != null;
            var image = clean.Avatar;
            // Byte comparison against the last downloaded picture avoids re-uploading an unchanged
            // image on every save.
            var changedPhoto = image != null && (picture == null || !image.AsSpan().SequenceEqual(picture));
            var cleared = hadPhoto && image == null && clean.AvatarColor == null;
            var req = client.SetProfile(clean.ToWire());
            // Nothing was sent, so no pending state is set; only the error is reported.
            if (req == null) { SaveError = "not_connected"; Changed?.Invoke(); return; }
            Saving = true;
            SaveError = null;
            saveRequest = req;
            // This is what runs once the text is confirmed
            afterSave = changedPhoto ? new Func<string?>(() => client.PutAvatar(image!, clean.AvatarColor))
                      : cleared ? new Func<string?>(client.DeleteAvatar) : null;
            saveTimer?.Dispose();
            // One-shot timer: an infinite period means it fires at most once, and Finish ignores
            // it if the reply came first.
            saveTimer = new System.Threading.Timer(_ => Finish("timeout"), null,
                                                   SaveTimeout, System.Threading.Timeout.InfiniteTimeSpan);
        }
        // Raised outside the lock so handlers may call back into this object without deadlocking.
        Changed?.Invoke();
    }

    private void OnProfile(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var o = doc.RootElement;
        var req = JsonText.Str(o, "req_id");
        var op = JsonText.Str(o, "op") ?? "";
        // Media sees every reply, including ones not addressed to this save.
        Media?.Finish(req, op, JsonText.Str(o, "error"));
        // A null req_id never matches, so unsolicited pushes cannot complete or fail a save.
        bool ours; lock (gate) ours = req != null && req == saveRequest;
        if (op == "error") { if (ours) Finish(JsonText.Str(o, "error") ?? "internal_error"); return; }
        if (op != "result" || !o.TryGetProperty("profile", out var p) || p.ValueKind != JsonValueKind.Object)
        {
            // An acknowledgement without a profile object still advances the save to its avatar
            // step.
            if (ours) StepAfterSave();
            return;
        }
        // Ours only - checked after op:error so a failure still ends the pending save
        if (JsonText.Str(p, "username") != self) return;
        var raw = p.GetRawText();
        lock (gate)
        {
            view = raw;
            p.TryGetProperty("avatar", out var av);
            // A missing or non-object avatar yields kind "", which drops any cached picture below.
            var kind = av.ValueKind == JsonValueKind.Object ? JsonText.Str(av, "kind") ?? "" : "";
            var rev = av.ValueKind == JsonValueKind.Object && av.TryGetProperty("rev", out var r)
                      && r.TryGetInt64(out var rv) ? rv : 0;
            if (kind is "photo" or "gif")
            {
                // Refetch only when the revision moved or nothing is cached; a stale avatarRequest
                // is simply replaced, so its late answer is ignored in OnAvatar.
                if (rev != avatarRev || picture == null)
                    avatarRequest = client.GetAvatar(self);
            }
            else picture = null;
            // Until the image arrives, a photo profile is built with the old picture (or null) and
            // rebuilt in OnAvatar.
            Profile = ProfileDraft.FromView(p, kind is "photo" or "gif" ? picture : null);
        }
        Changed?.Invoke();
        // Runs after Changed so the screen shows the confirmed text before the avatar step starts.
        if (ours) StepAfterSave();
    }

    private void StepAfterSave()
    {
        Func<string?>? next;
        // Taken and cleared under the lock so each step runs once even if two replies race.
        lock (gate) { next = afterSave; afterSave = null; }
        if (next == null) { Finish(null); return; }
        var req = next();
        if (req == null) { Finish("not_connected"); return; }
        // The avatar call's req_id now stands for the save, so its reply is recognised as ours.
        lock (gate) saveRequest = req;
    }

    private void OnAvatar(string json, byte[] image)
    {
        using var doc = JsonDocument.Parse(json);
        var req = JsonText.Str(doc.RootElement, "req_id");
        lock (gate)
        {
            if (req == null || req != avatarRequest) return;   // not ours, or a stale answer
            avatarRequest = null;
            // Matched but unusable replies still clear avatarRequest and leave the cached picture
            // untouched.
            if (JsonText.Str(doc.RootElement, "op") != "avatar" || image.Length == 0) return;
            picture = image;
            // Without avatar_rev the revision becomes 0, so a later profile with a real rev
            // triggers a refetch.
            avatarRev = doc.RootElement.TryGetProperty("avatar_rev", out var r) && r.TryGetInt64(out var rv) ? rv : 0;
            if (view is { } v)
                using (var p = JsonDocument.Parse(v))
                    Profile = ProfileDraft.FromView(p.RootElement, picture);
        }
        Changed?.Invoke();
    }

    private void Finish(string? error)
    {
        lock (gate)
        {
            if (!Saving) return;                                // the timer and the reply can both land
            Saving = false;
            SaveError = error;
            saveRequest = null; afterSave = null;
            saveTimer?.Dispose(); saveTimer = null;
        }
        // Adopt the server's idea of what now exists rather than the draft's
        if (error == null) Refresh();
        Changed?.Invoke();
    }
}

using System.Text.Json;
using Quatezo.Native;

namespace Quatezo.Core;

/// <summary>
/// A server to reach. The operations below only forward these values to the native core.
/// </summary>
/// <param name="Address">The server's address, with an optional port.</param>
/// <param name="Mode"><c>auto</c>, <c>direct</c> or <c>proxy</c>.</param>
/// <param name="Insecure">Testing aid only.</param>
public sealed record Server(string Address, string Mode = "auto", bool Insecure = false);

/// <summary>
/// This device as the server sees it: its label, platform, app version and the long-lived secret it sends
/// with every request.
/// </summary>
public sealed record DeviceInfo(string Label, string Platform, string AppVersion, string Secret);

/// <summary>
/// Sign-in, sign-up and recovery requests. Each one dials the server, sends a single request and closes
/// the connection again.
/// </summary>
public static class Identity
{
    /// <summary>
    /// Signs in with a username and password. Throws <see cref="IdentityException"/> with the server's
    /// error, or a transport failure.
    /// </summary>
    public static SignIn Login(Server server, DeviceInfo device, string username, string password)
        => Read(Run(server, device, handle => NativeMethods.Quatezo_IdentityLoginFrom(
            handle, username, password, device.Label, device.Platform, device.AppVersion)));

    /// <summary>
    /// Renews the session. The answer may carry a refresh token that differs from the one sent, and the
    /// new one must replace the old one wherever it was stored.
    /// </summary>
    public static SignIn Refresh(Server server, DeviceInfo device, string sessionId, string refreshToken)
        => Read(Run(server, device, handle => NativeMethods.Quatezo_IdentityRefresh(handle, sessionId, refreshToken)), sessionId);

    /// <summary>
    /// Asks whether a name may be taken. The answer is advisory: racing for a name is resolved when the
    /// account is created.
    /// </summary>
    /// <exception cref="IdentityException">"username_not_allowed" when the name is not allowed,
    /// "username_reserved" when it is reserved.</exception>
    public static bool CheckUsername(Server server, DeviceInfo device, string username)
    {
        // The native call returns its answer as JSON; a refusal reason is checked before
        // "available", so a refused name throws even when the answer also says available.
        var answer = Run(server, device, handle => NativeMethods.Quatezo_IdentityRegisterCheckUsername(handle, username));
        var reason = Str(answer, "reason");
        if (reason == "not_allowed") throw new IdentityException("username_not_allowed");
        if (reason == "reserved") throw new IdentityException("username_reserved");
        // Only a JSON boolean counts; a missing field, a string "true" or a number is treated as a
        // malformed answer rather than guessed at.
        if (!answer.TryGetProperty("available", out var a)
            || a.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new IdentityException("bad_response");
        return a.GetBoolean();
    }

    /// <summary>
    /// Sends the confirmation e-mail for a sign-up in progress together with the terms-of-use version the
    /// account will be registered under.
    /// </summary>
    public static void SubmitEmail(Server server, DeviceInfo device, string username, string email, string termsVersion)
    {
        // This request gets 75000 ms instead of the default 20000, since it waits on the
        // confirmation e-mail being sent.
        var answer = Run(server, device, handle => NativeMethods.Quatezo_IdentityRegisterSubmitEmailTerms(handle, username, email, termsVersion), 75000);
        // Any status other than "confirmation_sent" is an error even without an "error" field, so
        // a caller never assumes the mail went out when it did not.
        if (Str(answer, "status") != "confirmation_sent") throw new IdentityException("bad_response");
    }

    /// <summary>
    /// Completes a sign-up from its confirmation link. An empty <paramref name="phrase"/> confirms without
    /// a code word of the user's own; otherwise the code word is registered with the username.
    /// </summary>
    public static Registration ConfirmRegistration(Server server, DeviceInfo device, string token,
        string username, string phrase)
        => Registered(Run(server, device, handle => phrase.Length == 0
            ? NativeMethods.Quatezo_IdentityRegisterConfirm(handle, token)
            : NativeMethods.Quatezo_IdentityRegisterConfirmWithCodeword(handle, token, username, phrase)), phrase);

    /// <summary>
    /// Sends the recovery e-mail. The link it carries is completed with <see cref="RecoveryRedeem"/>.
    /// </summary>
    public static void RecoverByEmail(Server server, DeviceInfo device, string email)
        => Run(server, device, handle => NativeMethods.Quatezo_IdentityRecoverByEmail(handle, email));

    /// <summary>
    /// Completes recovery from its e-mail link, without the old code word.
    /// </summary>
    public static Registration RecoveryRedeem(Server server, DeviceInfo device, string token)
        => Registered(Run(server, device, handle => NativeMethods.Quatezo_IdentityRecoveryRedeem(handle, token)), "");

    /// <summary>
    /// Confirms a change of the account's e-mail address with the token its link carried
    /// (<see cref="ConfirmationLink.EmailChange"/>).
    /// </summary>
    public static void ConfirmEmailChange(Server server, DeviceInfo device, string token)
    {
        // As with the e-mail submission, success is only the exact status "email_changed";
        // anything else throws.
        var answer = Run(server, device, handle => NativeMethods.Quatezo_IdentityChangeEmailConfirm(handle, token));
        if (Str(answer, "status") != "email_changed") throw new IdentityException("bad_response");
    }

    /// <summary>
    /// Recovers the account with its code word, and comes back signed in exactly as a login would.
    /// </summary>
    public static Registration RecoverByPhrase(Server server, DeviceInfo device, string username, string phrase)
        => Registered(Run(server, device, handle => NativeMethods.Quatezo_IdentityRecoverByCodeword(handle, username, phrase)), phrase);

    /// <summary>
    /// A fresh code word from the native core, or empty when none could be made.
    /// </summary>
    public static string NewPhrase() => NativeText.Take(NativeMethods.Quatezo_NewCodeword()) ?? "";

    /// <summary>
    /// Every field of the result but the code word is required; an empty or missing one throws
    /// "bad_response" instead of returning a half-filled registration.
    /// </summary>
    private static Registration Registered(JsonElement a, string phrase)
    {
        string Need(string name) => Str(a, name) is { Length: > 0 } v ? v : throw new IdentityException("bad_response");
        // A code word in the answer wins over the one that was sent.
        var codeword = Str(a, "codeword");
        // When the server sends no code word, the one passed in is kept; for recovery by e-mail
        // that is empty, so the result carries an empty phrase.
        var chosen = codeword is { Length: > 0 } ? codeword : phrase;
        // A missing or non-integer "expires_in" becomes 0 here rather than failing, unlike the
        // other session fields.
        var expiresIn = a.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var v) ? v : 0;
        return new Registration(Need("username"), Need("password"), chosen,
            new SignIn(Need("session_id"), Need("access_token"), Need("refresh_token"), expiresIn));
    }

    /// <summary>
    /// Null both when the property is absent and when it is present but not a string, so callers
    /// treat a JSON number or null like a missing field.
    /// </summary>
    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // Dial, request, close, one conversation at a time across the whole process.
    private static readonly object Gate = new();

    /// <summary>
    /// The request delegate receives the open native handle and returns a native string pointer
    /// that is taken here; the handle is never used after the call returns.
    /// </summary>
    private static JsonElement Run(Server server, DeviceInfo device, Func<ulong, nint> request, int timeoutMs = 20000)
    {
        // The configuration is built before taking the lock, so serializing does not hold up other
        // callers.
        var config = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["addr"] = server.Address,
            ["mode"] = server.Mode,
            ["insecure"] = server.Insecure,
            ["timeout_ms"] = timeoutMs,
            ["device_secret"] = device.Secret,
            ["device_label"] = device.Label,
            ["platform"] = device.Platform,
            ["app_version"] = device.AppVersion,
        });
        // Dial, request and close all happen under one process-wide lock, so two requests never
        // share or overlap a native connection.
        lock (Gate)
        {
            var handle = NativeMethods.Quatezo_IdentityDial(config);
            // A zero handle means the dial failed; the native last error is read at once, while
            // still inside the lock, so another dial cannot overwrite it.
            if (handle == 0) throw new IdentityException("dial_failed: " + NativeText.Take(NativeMethods.Quatezo_IdentityLastError()));
            try
            {
                // A null answer from the native core is treated as a malformed response.
                var answer = NativeText.Take(request(handle)) ?? throw new IdentityException("bad_response");
                JsonElement root;
                // The root is cloned because the parsed document is not kept; without the copy the
                // element would point into a document no longer held.
                try { root = JsonDocument.Parse(answer).RootElement.Clone(); }
                catch (JsonException) { throw new IdentityException("bad_response"); }
                if (root.ValueKind != JsonValueKind.Object) throw new IdentityException("bad_response");
                // An "error" field wins over everything else in the answer. retry_after defaults
                // to 0 when absent or not an integer, and Wipe is set only by a literal JSON true.
                if (root.TryGetProperty("error", out var e))
                {
                    var retryAfter = root.TryGetProperty("retry_after", out var r) && r.TryGetInt64(out var v) ? v : 0;
                    var wipe = root.TryGetProperty("wipe", out var w) && w.ValueKind == JsonValueKind.True;
                    throw new IdentityException(e.GetString() ?? "error", retryAfter) { Wipe = wipe };
                }
                return root;
            }
            finally
            {
                // The handle is closed whether the request succeeded, returned bad JSON or carried
                // an error.
                NativeMethods.Quatezo_IdentityClose(handle);
            }
        }
    }

    /// <summary>Reads a sign-in answer; the caller fills in what the answer does not carry.</summary>
    public static SignIn Read(JsonElement answer, string? renewed = null)
    {
        // A refresh answer may omit session_id; then the session that was renewed is kept. A
        // session_id that is present but JSON null falls through to "bad_response".
        var session = answer.TryGetProperty("session_id", out var s) ? s.GetString() : renewed;
        if (!string.IsNullOrEmpty(session) && answer.TryGetProperty("access_token", out var a)
            && answer.TryGetProperty("refresh_token", out var r)
            && answer.TryGetProperty("expires_in", out var e)
            && a.GetString() is { } access
            && r.GetString() is { } refresh
            && e.TryGetInt32(out var ttl))
            return new SignIn(session, access, refresh, ttl);
        throw new IdentityException("bad_response");
    }
}

/// <summary>
/// The identity, and the session that was signed in with it.
/// </summary>
public sealed record Registration(string Username, string Password, string Phrase, SignIn Session);

/// <summary>
/// The tokens the e-mail links carry. A link is an HTTPS address on the confirmation host whose query names
/// the command and the token; a bare token is accepted as well.
/// </summary>
public static class ConfirmationLink
{
    /// <summary>The command a registration link carries: none.</summary>
    public const string Registration = "";
    public const string Recovery = "recovery_redeem";
    public const string EmailChange = "email_change";
    public const string RemoteLogout = "remote_logout";

    /// <summary>The <c>token=</c> inside a confirmation address, or <paramref name="input"/> itself when it
    /// is no URL at all — a bare token — or <c>null</c> when the input is a URL after all, but of a kind
    /// this command is not.</summary>
    public static string? Token(string input, string type)
    {
        input = input.Trim();
        if (input.Length == 0) return null;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var u))
            return input.Contains(' ') || input.Contains('/') ? null : input;
        // Only HTTPS on this one host and path is accepted; any other URL returns null instead of
        // being read as a bare token.
        if (u.Scheme != Uri.UriSchemeHttps || !u.Host.Equals("confirmation.messenger.example", StringComparison.OrdinalIgnoreCase)
            || u.AbsolutePath != "/confirm") return null;
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        // The link's type must match exactly; a registration link has no type, which the empty
        // default matches against Registration's empty command.
        return (q["type"] ?? "") != type || q["token"] is not { Length: > 0 } t ? null : t;
    }
}

/// <summary>
/// The terms of use, compared as text rather than parsed into dates: <c>Pending</c> only asks whether this
/// build's version is newer than the one the account last acknowledged.
/// </summary>
public static class TermsOfUse
{
    /// <summary>The terms version this build shows and registers under.</summary>
    public const string Version = "2026-10-04";

    /// <summary>The version inside a terms answer's body, or <c>null</c> when the body is no object or an
    /// error object.</summary>
    public static string? VersionIn(string? answer)
    {
        if (answer is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(answer);
            var root = doc.RootElement;
            // An answer that parses but is an error object returns null, like unreadable JSON; a
            // plain object without a string version returns empty instead.
            if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("error", out _)) return null;
            return root.TryGetProperty("terms_version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Whether the build has gotten ahead of what the account has accepted.</summary>
    public static bool Pending(string known) => string.CompareOrdinal(known, Version) < 0;
}

using System;

namespace Quatezo.Core;

/// <summary>What a completed <see cref="Identity.Login"/> returns.</summary>
public sealed record SignIn(string SessionId, string AccessToken, string RefreshToken, int ExpiresIn);

/// <summary>
/// A failed identity request. <see cref="Code"/> is the server's
/// stable <c>error.code</c> — branch on it, not on the message.
/// </summary>
public sealed class IdentityException : Exception
{
    /// <summary>
    /// The code doubles as the exception message, so logs show it even where only Message is
    /// printed.
    /// </summary>
    public IdentityException(string code, long retryAfter = 0) : base(code)
    {
        Code = code;
        // Zero means no delay was given; callers must not treat it as "retry immediately is
        // permitted".
        RetryAfter = retryAfter;
    }

    /// <summary>Stable error code, e.g. <c>otp_wrong</c>.</summary>
    public string Code { get; }

    /// <summary>Retry-After, seconds; non-zero only on rate_limited.</summary>
    public long RetryAfter { get; }

    /// <summary>A 401 proved the server wiped the session.</summary>
    public bool Wipe { get; init; }
}

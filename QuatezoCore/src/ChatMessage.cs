using System;
using System.Collections.Generic;

namespace Quatezo.Core;

/// <summary>
/// A message in a conversation, as rendered in the thread view.
///
/// The UI-state flags (pending, failed, edited) are defaulted, because they
/// change independently of the message content.
/// </summary>
public sealed record ChatMessage(
    string Id,
    string Sender,
    string Body,
    long TimestampMs,
    bool Outgoing,
    bool Pending = false,
    bool Failed = false,
    bool Edited = false,
    DeliveryMark? Mark = null,
    IReadOnlyList<ReactionSummary>? Reactions = null,
    IReadOnlyList<QuoteItem>? Quote = null,
    ForwardedMeta? Forward = null,
    string? EntitiesJson = null,
    bool Waiting = false,
    bool Lost = false,
    bool Suspect = false)
{
    /// <summary>
    /// Declared as init-only properties rather than record parameters, so they are absent from the
    /// positional constructor and Deconstruct.
    /// </summary>
    public string? SendFailure { get; init; }
    public string? ActionsJson { get; init; }
    public bool ModerationHidden { get; init; }

    /// <summary>
    /// The message's kind — one of TEXT, MEDIA, FILE_NOTIF, SYSTEM.
    /// </summary>
    public string Kind { get; init; } = KindText;

    /// <summary>
    /// These strings are the only values Kind is meant to carry; Kind starts as KindText when an
    /// initializer leaves it out.
    /// </summary>
    public const string KindText = "TEXT";
    public const string KindMedia = "MEDIA";
    public const string KindFile = "FILE_NOTIF";
    public const string KindSystem = "SYSTEM";

    // ---- payload (when Kind = MEDIA or FILE_NOTIF) ----

    /// <summary>
    /// The media type of the attached payload.
    /// </summary>
    public string? MediaType { get; init; }

    /// <summary>
    /// Opaque file reference — the handle a client pulls media or
    /// re-downloads a file by.
    /// </summary>
    public string? FileId { get; init; }

    /// <summary>Original filename, as given on upload.</summary>
    public string? FileName { get; init; }

    /// <summary>Size in bytes, if the sender knew it.</summary>
    public long? FileSize { get; init; }

    /// <summary>Local path to the bytes.</summary>
    public string? FilePath { get; init; }

    /// <summary>The local download state of the file; IDLE by default.</summary>
    public string FileState { get; init; } = "IDLE";

    /// <summary>Image dimensions in pixels, if the sender knew them.</summary>
    public int? Width { get; init; }
    /// <summary>
    /// Width and Height are set independently, so one can be null while the other has a value.
    /// </summary>
    public int? Height { get; init; }

    /// <summary>Duration in milliseconds, for audio and video. Null otherwise.</summary>
    public long? DurationMs { get; init; }

    /// <summary>A small preview image.</summary>
    public byte[]? Thumb { get; init; }

    public string? SealedJson { get; init; }
    public bool Spoiler { get; init; }
    public bool Unheard { get; init; }
    public string? SystemKind { get; init; }
    public IReadOnlyList<PostFile>? PostFiles { get; init; }
    public string? MediaStore { get; init; }
    public PollPayload? Poll { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so a message built without poll data reads as
    /// having no counts. The type still admits null, so an initializer can set it to null and
    /// readers must allow for that.
    /// </summary>
    public IReadOnlyList<long>? VoteCounts { get; init; } = Array.Empty<long>();
    /// <summary>
    /// Same empty-list default as VoteCounts; the two lists are not tied together, so their lengths
    /// can differ.
    /// </summary>
    public IReadOnlyList<int>? MyVotes { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Internal, so code outside this assembly can neither read nor set these three properties.
    /// </summary>
    internal string? ReactionCountsJson { get; init; }
    internal string? MyReactionsJson { get; init; }
    internal string? RowId { get; init; }
}

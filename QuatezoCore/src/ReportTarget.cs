namespace Quatezo.Core;

/// <summary>
/// What a report is about.
/// </summary>
public enum ReportTarget
{
    /// <summary>
    /// The kind of object a report names.
    /// </summary>
    Message,
    Post,
    User,
    Room,
}

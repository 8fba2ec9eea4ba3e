namespace Quatezo.Core;

// The two group access modes.
public static class GroupAccess
{
    /// <summary>
    /// The wire value of Open is "public", not "open".
    /// </summary>
    public const string Open = "public";
    public const string Closed = "closed";
}

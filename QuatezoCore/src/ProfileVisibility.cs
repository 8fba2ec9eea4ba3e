namespace Quatezo.Core;

// How much of the profile a peer may see.
public enum ProfileVisibility
{
    /// <summary>
    /// From widest to narrowest audience.
    /// </summary>
    Everyone,
    Contacts,
    OnlyMe,
}

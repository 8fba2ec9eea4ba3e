namespace Quatezo.Core;

public sealed partial class ChatSession
{
	/// <summary>This account's own profile, read again each time the client connects.</summary>
	public OwnProfile OwnProfile { get; }

	/// <summary>Other users' profiles, cached in this account's database.</summary>
	public PeerProfiles PeerProfiles { get; }
}

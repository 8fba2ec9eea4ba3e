namespace Quatezo.Core;

public sealed partial class ChatSession
{
	/// <summary>The account's address book, synced over the client: made with the session, started
	/// each time the client connects.</summary>
	public Contacts Contacts { get; }
}

namespace Quatezo.Core;

public sealed partial class ChatSession
{
	/// <summary>Groups and channels, over this session's store and client.</summary>
	public GroupService Groups { get; private set; } = null!;

	/// <summary>Group notices go to the service, and a drop ends the requests still waiting. Each
	/// connect syncs (<see cref="OnConnected"/>), off the receive thread, since the sync awaits answers that thread delivers.</summary>
	void StartGroups()
	{
		Groups = new GroupService(Chats, Account, Client);
		Client.GroupNotice += Groups.Handle;
		Client.Disconnected += _ => Groups.ConnectionLost();
	}
}

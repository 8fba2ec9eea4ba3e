using Quatezo.Core;
using static Quatezo.Core.Tests.Accounts;

namespace Quatezo.Core.Tests;

/// <summary>Tests through the ChatSessions of signed-in users on the native client stand-in; the
/// sessions and their clients are closed with the test.</summary>
public abstract class SessionTests : IDisposable
{
	readonly List<ChatSession> sessions = [];

	/// <summary>A signed-in user with its session, subscribed before the client connects.</summary>
	protected ChatSession Session()
	{
		var user = NewName();
		ChatSession? session = null;
		Open(user, subscribe: c => session = new ChatSession(c, user, new MemoryKeys(), Path.Combine(Folder(), "chats.db")));
		sessions.Add(session!);
		return session!;
	}

	public void Dispose()
	{
		foreach (var s in sessions)
		{
			s.Client.Dispose();
			s.Dispose();
		}
	}

	protected static async Task Until(Func<bool> done)
	{
		var end = DateTime.UtcNow + Wait;
		while (!done())
		{
			Assert.True(DateTime.UtcNow < end, "timed out");
			await Task.Delay(20);
		}
	}
}

using static Quatezo.Core.Tests.Accounts;

namespace Quatezo.Core.Tests;

/// <summary>Tests of signed-in users, each with its ChatSession on the native client stand-in.</summary>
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

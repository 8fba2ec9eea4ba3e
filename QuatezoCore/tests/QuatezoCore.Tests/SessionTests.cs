using static Quatezo.Core.Tests.Accounts;

namespace Quatezo.Core.Tests;

/// <summary>Tests of signed-in users, each with its ChatSession on the native client stand-in.</summary>
public abstract class SessionTests : IDisposable
{
	readonly List<ChatSession> sessions = [];

	/// <summary>A signed-in user (a new one by default) with its session, subscribed before the client connects.</summary>
	protected ChatSession Session(string? user = null) => Accounts.Session(user ?? NewName(), sessions);

	public void Dispose() => Close(sessions);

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

using Quatezo.Core;
using static Quatezo.Core.Tests.Accounts;

namespace Quatezo.Core.Tests;

// The client's sync marks are saved when a ChatSession ends and seeded into the next one.
public sealed class SyncMarkTests : SessionTests
{
	[Fact]
	public async Task ASessionReopenedOnItsDatabaseSeedsTheMarksItSaved()
	{
		var a = Session();
		var user = NewName();
		var signIn = Identity.Login(Service, Device(), user, "secret");
		var keys = new MemoryKeys();
		var path = Path.Combine(Folder(), "chats.db");
		ChatSession? first = null;
		Open(user, signIn, c => first = new ChatSession(c, user, keys, path));

		var sent = a.Send(user, "hello");
		Assert.True(a.Edit(user, sent, "hullo"));
		await Until(() => first!.Chats.Messages(a.Account).SingleOrDefault()?.Edited == true);
		// The app closes the client before its session.
		first!.Client.Dispose();
		var saved = first.Client.Marks();
		first.Dispose();

		var second = new ChatSession(Unconnected(user, signIn), user, keys, path);
		var seeded = second.Client.Marks();
		second.Client.Dispose();
		second.Dispose();
		Assert.NotEqual(Store.SyncMarks.None, saved);
		Assert.Equal(saved, seeded);
	}
}

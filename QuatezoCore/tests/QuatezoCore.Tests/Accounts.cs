using Quatezo.Core;

namespace Quatezo.Core.Tests;

/// <summary>
/// Signs test users in through <see cref="Identity"/> and opens connected clients, as the app does,
/// on the native client stand-in (stubs/nativeclient), which every client of the process shares.
/// </summary>
internal static class Accounts
{
	/// <summary>How long a test waits for an event before it fails.</summary>
	public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

	/// <summary>The server every test names; the stand-in is in-process and never dials it.</summary>
	public static readonly Server Service = new(ConnectionDefaults.DefaultHost);

	/// <summary>This device, with a fresh secret.</summary>
	public static DeviceInfo Device() => new("tests", "linux", "1.0", Guid.NewGuid().ToString("N"));

	/// <summary>A username no other test uses.</summary>
	public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..16];

	/// <summary>Signs in (an unknown name becomes an account with this password), opens the client,
	/// lets <paramref name="subscribe"/> attach handlers, then connects.</summary>
	public static QuatezoClient Open(string user, string password = "secret", Action<QuatezoClient>? subscribe = null) =>
		Open(user, Identity.Login(Service, Device(), user, password), subscribe);

	/// <summary>Opens a client for a sign-in the test already has and connects it; throws when
	/// Connect fails.</summary>
	public static QuatezoClient Open(string user, SignIn session, Action<QuatezoClient>? subscribe = null)
	{
		var client = Unconnected(user, session);
		subscribe?.Invoke(client);
		if (client.Connect() is { } error) { client.Dispose(); throw new InvalidOperationException(error); }
		return client;
	}

	/// <summary>Opens a client for a sign-in without connecting it.</summary>
	public static QuatezoClient Unconnected(string user, SignIn session) =>
		QuatezoClient.Open(Service, Device(), user, session, new MemoryKeys(), Folder(), "");

	/// <summary>The user signed in on one more device: its ChatSession, made before the client connects as
	/// the app makes it, and kept in <paramref name="opened"/> for <see cref="Close"/>.</summary>
	public static ChatSession Session(string user, List<ChatSession> opened)
	{
		ChatSession? session = null;
		Open(user, subscribe: c => session = new ChatSession(c, user, new MemoryKeys(), Path.Combine(Folder(), "chats.db")));
		opened.Add(session!);
		return session!;
	}

	/// <summary>Disposes each session's client, then the session.</summary>
	public static void Close(List<ChatSession> opened)
	{
		foreach (var s in opened)
		{
			s.Client.Dispose();
			s.Dispose();
		}
	}

	/// <summary>A fresh empty folder under the system temp folder (downloads go there).</summary>
	public static string Folder() =>
		Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quatezo-tests", Guid.NewGuid().ToString("N"))).FullName;

	/// <summary>The latest link the sign-in service mailed to this address.</summary>
	public static string Mail(string email) =>
		File.ReadAllText(Path.Combine(Path.GetTempPath(), "quatezo-mail", email + ".txt")).Trim();

	/// <summary>A task box completed from an event handler; await box.Task.WaitAsync(Wait).</summary>
	public static TaskCompletionSource<T> Box<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>An in-memory key store.</summary>
	public sealed class MemoryKeys : IKeyStore
	{
		private readonly Dictionary<string, string> values = [];
		public string? Load(string name) { lock (values) return values.GetValueOrDefault(name); }
		public bool Save(string name, string value) { lock (values) values[name] = value; return true; }
	}
}

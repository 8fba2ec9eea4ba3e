using System.Security.Cryptography;
using System.Text.Json;

namespace Quatezo.Core;

/// The session blob per account, the last account (so startup knows whose blob to read),
/// and the device secret, a random value made once and kept.
public sealed class SessionVault
{
 private const string LastUser = "session/last-user";
 private IKeyStore store;
 public SessionVault(IKeyStore store) => this.store = store;
 public string User => store.Load(LastUser);
 public SignIn Load(string user)
 {
 var raw = store.Load("session/" + user);
 if (raw == null) return null;
 try { return JsonSerializer.Deserialize<SignIn>(raw); }
 catch (JsonException) { return null; }
 }
 public void Save(string user, SignIn session)
 {
 store.Save("session/" + user, JsonSerializer.Serialize(session));
 store.Save(LastUser, user);
 }
 /// <summary>
 /// An empty value, not a removal, marks no session. Load passes it to the JSON reader, which
 /// fails, so the result is null.
 /// </summary>
 public void DropSession(string user) => store.Save("session/" + user, "");
 /// <summary>
 /// Clearing the last user as well keeps startup from trying a forgotten account.
 /// </summary>
 public void Forget(string user) { store.Save("session/" + user, ""); store.Save(LastUser, ""); }
 public string DeviceSecret()
 {
 var s = store.Load("device/secret");
 // An empty stored value counts as missing, so a new secret is made: 32 random bytes as 64
 // lowercase hex characters.
 if (string.IsNullOrEmpty(s)) { s = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(); store.Save("device/secret", s); }
 return s;
 }
}

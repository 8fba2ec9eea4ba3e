namespace Quatezo.Core;

/// <summary>
/// Default server endpoints for the connection modes, shared by every platform.
/// An address still on one of the default ports dials the mode's own port; a
/// custom server's own ports always win.
/// </summary>
public static class ConnectionDefaults
{
    /// <summary>The public server, applied when a saved server address is empty.</summary>
    public const string DefaultHost = "chat.example";

    /// <summary>The connection modes a client can choose from.</summary>
    public static readonly string[] Transports = new[] { "auto", "ws", "h2", "h3", "quic", "grpc" };

    /// <summary>Per-mode default port.</summary>
    private static readonly Dictionary<string, int> Ports = new()
    {
        ["ws"] = 8443,
        ["h2"] = 8443,
        ["h3"] = 443,
        ["quic"] = 443,
        ["grpc"] = 9443,
    };

    /// <summary>The host part of an <c>addr</c> (port dropped).</summary>
    public static string Host(string addr)
    {
        // Splits at the last colon, so "host:8443" gives "host" and an address without a colon
        // comes back whole.
        addr = addr.Trim();
        var colon = addr.LastIndexOf(':');
        return colon < 0 ? addr : addr[..colon];
    }

    private static int? Port(string addr)
    {
        addr = addr.Trim();
        var colon = addr.LastIndexOf(':');
        // A trailing part that is not a number yields null, so the caller falls back to the mode's
        // port.
        return colon >= 0 && int.TryParse(addr[(colon + 1)..], out var p) ? p : null;
    }

    /// <summary>
    /// The <c>host:port</c> a mode dials. When the address names no port or one of
    /// the default ports, the mode's own port is used; otherwise dial as written.
    /// </summary>
    public static string ForTransport(string addr, string mode)
    {
        // A blank or port-only address such as ":9443" leaves an empty host and falls back to the
        // default server.
        var host = string.IsNullOrEmpty(Host(addr)) ? DefaultHost : Host(addr);
        // A mode with no port entry, such as "auto", dials the bare host and drops any port the
        // address carries.
        if (!Ports.TryGetValue(mode, out var modePort)) return host;
        var port = Port(addr) ?? modePort;
        // A default port names no custom server, so it maps to this mode's port: "host:443" with
        // "ws" dials host:8443, while "host:7000" stays host:7000.
        return Ports.ContainsValue(port) ? $"{host}:{modePort}" : $"{host}:{port}";
    }

    /// <summary>
    /// The <c>host:port</c> the messaging client uses: the address's own port, else
    /// the mode's port; a mode with no port and an address without one give the bare host.
    /// </summary>
    public static string ForClient(string addr, string mode)
    {
        var host = string.IsNullOrEmpty(Host(addr)) ? DefaultHost : Host(addr);
        // Unlike ForTransport, the address's own port always wins here, even when it is another
        // mode's default.
        if (Ports.TryGetValue(mode, out var port)) return Port(addr) is { } own ? $"{host}:{own}" : $"{host}:{port}";
        return Port(addr) is { } p ? $"{host}:{p}" : host;
    }
}

using Microsoft.AspNetCore.Http;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     How this circuit reached the station. Reads the connection's own socket, never a forwarded
///     header: a forwarded hop can only make a caller look less trusted. The host's own circuit is
///     identified by a key in a cookie, read from the request that opened this circuit.
/// </summary>
public sealed class CircuitOrigin
{
    /// <summary>The cookie the host's window carries.</summary>
    public const string CookieName = "fentatia-host-key";

    /// <summary>The query key the key rides in to the client's first GET of the page.</summary>
    public const string QueryKey = "fentatiaHostKey";

    public CircuitOrigin(HostCircuitKey key, IHttpContextAccessor httpContext)
    {
        HttpContext? context = httpContext.HttpContext;
        // Ordinal comparison: the key must match byte for byte, with no culture or case folding. A
        // missing context or cookie leaves the circuit a non-host.
        IsHost = context is not null && context.Request.Cookies.TryGetValue(CookieName, out string? sent) &&
                 string.Equals(sent, key.Value, StringComparison.Ordinal);
        System.Net.IPAddress? remote = context?.Connection.RemoteIpAddress;
        // Taken from the socket itself; a null address counts as not loopback.
        IsLoopback = remote is not null && System.Net.IPAddress.IsLoopback(remote);
        Address = context?.Connection.RemoteIpAddress?.ToString();
    }

    /// <summary>True when this circuit's request carried the station's own key: the operator on the
    ///     host's own window.</summary>
    public bool IsHost { get; }

    /// <summary>True when the connection's remote address is loopback.</summary>
    public bool IsLoopback { get; }

    /// <summary>The connection's remote address, for the audit trail.</summary>
    public string? Address { get; }
}

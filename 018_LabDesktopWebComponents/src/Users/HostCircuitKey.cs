namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     The secret that names the host's browser, carried in a cookie — the cookie is what tells the
///     host's circuit apart. A reverse proxy that drops the cookie leaves every circuit a client — the
///     conservative direction.
/// </summary>
public sealed record HostCircuitKey(string Value);

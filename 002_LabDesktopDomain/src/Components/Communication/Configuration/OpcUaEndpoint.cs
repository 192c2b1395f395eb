namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The opc.tcp address of an OPC UA application endpoint and the session-policy query
/// parameter that rides in it. The parameter carries the operator's answer inside the address:
/// an unsecured session is acceptable only when the operator has said so.</summary>
public static class OpcUaEndpoint
{
    public const string Scheme = "opc.tcp";
    public const string SecurityParameterName = "security";

    /// <summary>The single policy value the client recognises; its absence means a secure channel is demanded.</summary>
    public const string UnsecuredSecurity = "none";

    /// <summary>The opc.tcp address with the operator's security answer as its query option.
    /// <paramref name="resourcePath"/> is a server's resource path — the next segment in the URI —
    /// or a <c>?</c> option list for one serving a single fixed endpoint.</summary>
    public static string Build(string authority, string? resourcePath, bool allowUnsecuredSession)
    {
        // The authority is inserted as given, with no trimming or validation.
        var address = $"{Scheme}://{authority}";
        var resource = (resourcePath ?? string.Empty).Trim();
        if (resource.Length > 0)
        {
            // A path that begins with '?' is appended straight after the authority. Any other path
            // is joined with exactly one '/', so "/ua" and "ua" give the same address.
            address = resource.StartsWith('?') ? address + resource : $"{address}/{resource.TrimStart('/')}";
        }
        // A secure channel is the default, so no option is written for it.
        if (!allowUnsecuredSession)
        {
            return address;
        }

        // If the resource path already carries options, the security option joins them with '&'
        // instead of opening a second query.
        var separator = address.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return $"{address}{separator}{SecurityParameterName}={UnsecuredSecurity}";
    }

    /// <summary>Splits an opc.tcp address into the address without its security option and whether
    /// that option acknowledges an unsecured session. An address written without the option is
    /// read with <c>false</c>, so a hand-edited one can only ever demand the safest policy.</summary>
    public static (string Address, bool AllowUnsecuredSession) Read(string? address)
    {
        var source = (address ?? string.Empty).Trim();
        var queryAt = source.IndexOf('?', StringComparison.Ordinal);
        if (queryAt < 0)
        {
            // An address with no query always reads as demanding security.
            return (source, false);
        }

        var allowUnsecured = false;
        var kept = new System.Collections.Generic.List<string>();
        // If the security option appears more than once, the last one wins. Any value other than
        // "none", compared ignoring case, reads as secure.
        foreach (var option in source[(queryAt + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = option.Split('=', 2);
            if (equals.Length == 2 && string.Equals(Uri.UnescapeDataString(equals[0]), SecurityParameterName, StringComparison.OrdinalIgnoreCase))
            {
                allowUnsecured = string.Equals(Uri.UnescapeDataString(equals[1]), UnsecuredSecurity, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Other options are kept as written and in their order, so Build can put them back
                // before adding the security option again.
                kept.Add(option);
            }
        }

        // When the security option was the only option, the '?' is dropped as well.
        return (kept.Count == 0 ? source[..queryAt] : $"{source[..queryAt]}?{string.Join('&', kept)}", allowUnsecured);
    }
}

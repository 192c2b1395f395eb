namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The <c>piwebapi://</c> address a PI Web API source record carries, and the parameter an
/// operator uses to ask for plain HTTP.</summary>
public static class PiWebApiEndpoint
{
    public const string Scheme = "piwebapi";

    /// <summary>The resource path used when none is given.</summary>
    public const string DefaultResourcePath = "piwebapi";
    public const string TransportParameterName = "transport";
    public const string PlainHttpTransport = "http";

    public static string Build(string authority, string resourcePath, bool usePlainHttp)
    {
        // The slashes are trimmed so that "/piwebapi/" and "piwebapi" give the same path and the
        // address has exactly one '/' after the authority.
        var path = (resourcePath ?? string.Empty).Trim().Trim('/');
        if (path.Length == 0)
        {
            path = DefaultResourcePath;
        }

        var address = $"{Scheme}://{authority}/{path}";
        // The address carries no query unless plain HTTP is asked for.
        return usePlainHttp ? $"{address}?{TransportParameterName}={PlainHttpTransport}" : address;
    }

    /// <summary>Whether a <c>piwebapi://</c> query — with or without its leading <c>?</c> — asks for the
    /// cleartext transport.</summary>
    public static bool RequestsPlainHttp(string? query)
    {
        // A null or blank query always means the default transport.
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // Any one matching option is enough, and names and values are compared ignoring case after
        // unescaping. Any other value for "transport" is ignored, not treated as an error.
        foreach (var option in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = option.Split('=', 2);
            if (equals.Length == 2
                && string.Equals(Uri.UnescapeDataString(equals[0]), TransportParameterName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Uri.UnescapeDataString(equals[1]), PlainHttpTransport, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

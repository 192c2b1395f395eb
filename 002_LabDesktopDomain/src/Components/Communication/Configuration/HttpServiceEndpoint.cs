using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// An HTTP device's host, resource path and transport.
/// </summary>
public static class HttpServiceEndpoint
{
    /// <summary>The plain transport's scheme.</summary>
    public const string PlainScheme = "http";

    /// <summary>The encrypted transport's scheme.</summary>
    public const string SecureScheme = "https";

    /// <summary>The plain transport's default port.</summary>
    public const int PlainPort = 80;

    /// <summary>The encrypted transport's default port.</summary>
    public const int SecurePort = 443;

    /// <summary>The scheme of <paramref name="usePlainHttp"/>'s transport.</summary>
    public static string Scheme(bool usePlainHttp) => usePlainHttp ? PlainScheme : SecureScheme;

    /// <summary>The default port of <paramref name="usePlainHttp"/>'s transport.</summary>
    public static int DefaultPort(bool usePlainHttp) => usePlainHttp ? PlainPort : SecurePort;

    /// <summary>
    /// <paramref name="host"/> split into its host, transport, port and resource path.
    /// </summary>
    public static HttpServiceHost SplitHost(string host)
    {
        // All the splitting and defaulting is done by the device-address reader; this method only
        // reshapes its result.
        var reading = DeviceHostAddress.Read(DriverKind.Http, host);
        return new HttpServiceHost(reading.Host, reading.UsePlainHttp, reading.Port, reading.ResourcePath);
    }

    /// <summary>
    /// The device's host, path and transport joined with a tag's: a tag's own port wins, its own
    /// path is combined with the device's.
    /// </summary>
    public static HttpServiceHost Resolve(string host, int port, string resourcePath)
    {
        var split = SplitHost(host);
        var path = TagSourceAddress.CombineHttpPath(split.ResourcePath, resourcePath);
        return split with
        {
            Port = port > 0 ? port : split.Port,
            ResourcePath = path.Length == 0 ? null : path,
        };
    }
}

/// <summary>A host split into its driver-ready pieces.</summary>
public readonly record struct HttpServiceHost(string Host, bool? UsePlainHttp, int? Port, string? ResourcePath);

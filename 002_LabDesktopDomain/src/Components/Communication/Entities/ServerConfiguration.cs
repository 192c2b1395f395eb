/*
 * Holds the OPC UA server settings with their defaults, and derives a URN application URI from an
 * application name.
 */
using System;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// OPC UA server enablement and identity, with the endpoint port, the
/// auth mode and the network display name.
/// </summary>
public sealed class ServerConfiguration
{
    public const string DefaultApplicationName = "QuadaTro OPC UA Server";
    public const string ProductUri = "https://quadatro.com/opcua";

    public int Id { get; set; } = 1;
    public int Port { get; set; } = 4840;
    public string ApplicationName { get; set; } = DefaultApplicationName;
    public string NetworkName { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public ServerAuthMode AuthMode { get; set; } = ServerAuthMode.Anonymous;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public static string ToApplicationUri(string applicationName)
    {
        // A null, empty or whitespace-only name falls back to the default name.
        string source = string.IsNullOrWhiteSpace(applicationName)
            ? DefaultApplicationName
            : applicationName;
        // Removes every whitespace character instead of replacing it, so "My Server" becomes
        // "urn:MyServer", and names that differ only in spacing give the same URI.
        return "urn:" + new string([.. source.Where(static character =>
            !char.IsWhiteSpace(character))]);
    }
}

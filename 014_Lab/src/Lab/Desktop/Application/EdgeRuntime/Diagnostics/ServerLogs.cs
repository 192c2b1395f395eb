using System.Security.Cryptography;
using Opc.Ua.Server;

namespace Lab.Desktop.Application.EdgeRuntime.Diagnostics;

/// <summary>
/// The running OPC UA server as the rest of the station reaches it: published when the server has
/// started and cleared when it stops, so a trust decision can close the sessions of a client.
/// </summary>
public static class ServerLogs
{
    private static IServerInternal? s_server;

    /// <summary>Makes the started server the one the station reaches.</summary>
    public static void Publish(IServerInternal server) =>
        Volatile.Write(ref s_server, server ?? throw new ArgumentNullException(nameof(server)));

    /// <summary>Forgets the server once it has stopped.</summary>
    public static void Clear() => Volatile.Write(ref s_server, null);

    /// <summary>The client sessions open on the running server; empty while no server runs.</summary>
    public static IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Entities.ClientSessionInfo> Sessions()
    {
        var server = Volatile.Read(ref s_server);
        if (server is null)
            return [];

        var now = DateTimeOffset.UtcNow;
        return server.SessionManager.GetSessions()
            .Select(session => new Lab.Desktop.Domain.Components.Communication.Entities.ClientSessionInfo(
                session.Id.ToString(),
                session.SessionDiagnostics.SessionName,
                session.SessionDiagnostics.SessionName,
                session.Identity?.DisplayName ?? string.Empty,
                now,
                now,
                session.ClientCertificate is null ? string.Empty : Convert.ToHexString(SHA256.HashData(session.ClientCertificate.RawData))))
            .ToArray();
    }

    /// <summary>
    /// Closes every live session whose client application certificate has the SHA-256
    /// <paramref name="fingerprint"/>; answers how many were closed and how many could not be.
    /// </summary>
    public static (int Disconnected, int Failures) DisconnectClientCertificate(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        var server = Volatile.Read(ref s_server);
        if (server is null)
            return (0, 0);

        int disconnected = 0;
        int failures = 0;
        foreach (ISession session in server.SessionManager.GetSessions())
        {
            var certificate = session.ClientCertificate;
            if (certificate is null
                || !string.Equals(Convert.ToHexString(SHA256.HashData(certificate.RawData)), fingerprint, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (server.SessionManager.CloseSession(session.Id))
                    disconnected++;
                else
                    failures++;
            }
            catch (Exception)
            {
                failures++;
            }
        }
        return (disconnected, failures);
    }
}

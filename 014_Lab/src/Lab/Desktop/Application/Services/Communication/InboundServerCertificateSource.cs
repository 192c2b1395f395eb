using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Hosting;
using Serilog;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// The certificate the station's <b>inbound</b> OPC-UA servers present — the one
/// that identifies the STATION, which is not the equipment a server projects.
/// </summary>
/// <remarks>
/// <para>An upstream client checks the server's certificate against the station's
/// application URI and its addresses, so the certificate states the station's
/// name and addresses as they are when it is issued.</para>
/// <para>This class is the SINGLE issue for the whole pool: every server shares the
/// same instance, and the certificate is re-issued WHENEVER the station's name or
/// addresses change after this is constructed (an address can appear only once the
/// network is up).</para>
/// </remarks>
public sealed class InboundServerCertificateSource : IDisposable
{
    private readonly X509Certificate2 root;
    private readonly Func<InboundServerIdentity> identity;

    /// <summary>
    /// The station's resolved root certificate that issues the station certificate.
    /// </summary>
    public X509Certificate2 Root => root;

    /// <summary>The lock that <see cref="Current"/> and <see cref="Dispose"/> share.</summary>
    private readonly object sync = new();

    /// <summary>The inputs the held certificate was issued for — none until the first issue.</summary>
    private InboundServerIdentity issued;

    /// <summary>The certificate handed out — null until the first issue, or when the key will not import.</summary>
    private X509Certificate2 current;

    /// <summary>True after <see cref="Dispose"/>; a late <see cref="Current"/> then refuses rather than hands out a disposed certificate.</summary>
    private bool disposed = false;

    /// <summary>
    /// Every round-trip certificate handed out by <see cref="Current"/> — the set
    /// <see cref="Dispose"/> releases at shutdown. The set grows with each
    /// change of the station's name or addresses.
    /// </summary>
    private readonly List<X509Certificate2> tlsCertificates = new();

    /// <summary>
    /// Create the source for this station, with its root certificate resolved under
    /// <paramref name="workingDirectory"/>.
    /// </summary>
    public static InboundServerCertificateSource ForStation(string workingDirectory)
    {
        // A blank or absent station name falls back to "localhost" for resolving the root
        // certificate.
        string localName = InboundEquipmentIdentity.Current().Name
            ?? "localhost";
        return new InboundServerCertificateSource(
            StationRootCertificate.Resolve(workingDirectory, localName),
            static () => InboundEquipmentIdentity.Current());
    }

    /// <summary>
    /// Start the source with the station's resolved root certificate.
    /// </summary>
    /// <param name="root">The root certificate that issues the station certificate.</param>
    /// <param name="identity">
    /// The station's own name and addresses, read each time the certificate needs them:
    /// an address can appear only once the network is up, after the servers have started.
    /// </param>
    /// <exception cref="ArgumentNullException">Either argument is <c>null</c>.</exception>
    public InboundServerCertificateSource(X509Certificate2 root, Func<InboundServerIdentity> identity)
    {
        this.root = root ?? throw new ArgumentNullException(nameof(root));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    /// <summary>The logger of this source.</summary>
    private static Serilog.ILogger Log =>
        AppLog.For(Domain.Components.Communication.Primitives.LogSource.Connector, "Inbound server certificate");

    /// <summary>
    /// The station's own serving certificate — issued from <see cref="root"/> with the
    /// station's current name and addresses, in the form the inbound TLS stack uses.
    /// </summary>
    /// <remarks>
    /// The certificate is RE-ISSUED when the station's name or addresses change rather
    /// than issued once. The held reference is replaced only by a successful re-issue,
    /// so an unreadable interface list never strips a working server. The displaced
    /// certificates stay alive until <see cref="Dispose"/>.
    /// </remarks>
    public X509Certificate2 Current()
    {
        // Read the station's name and addresses OUTSIDE the lock.
        InboundServerIdentity now;
        // The delegate can enumerate network interfaces, so it runs before the lock is taken and a
        // slow read never blocks a concurrent Dispose or hand-out.
        try { now = identity(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warning(ex,
                "The station's addresses could not be read; the inbound servers keep presenting the certificate they had");
            // This path returns without checking disposed, so after Dispose it yields null rather
            // than throwing.
            lock (sync) return current;
        }

        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Identities compare by their normalized key, so reordered or duplicate addresses and
            // a name differing only in case do not trigger a re-issue.
            if (current is not null && now.Equals(issued)) return current;
            try
            {
                // The issued certificate is disposed at the end of this block; only its round-trip
                // copy from ForTls is kept and handed out.
                using var issue = StationServerCertificate.Issue(root, now);
                var tls = InboundServerCertificate.ForTls(issue);
                // Nothing is recorded here, so the next call retries the issue for the same
                // identity.
                if (tls is null) return current;   // the certificate without its key — keep the working one
                // The copy is registered before it becomes current, so Dispose releases it even
                // though a later re-issue displaces it.
                tlsCertificates.Add(tls);
                // The first issue is not logged as a change; only a replacement of an existing
                // certificate is.
                if (current is not null)
                    Log.Information<string>(
                        "The station's name or addresses changed; the inbound servers now present a certificate for {Identity}", now.ToString());
                current = tls;
                // The identity is recorded only after a successful issue; a failure leaves the old
                // one, so the next call tries again.
                issued = now;
                return tls;
            }
            catch (CryptographicException ex)
            {
                // A cryptographic refusal keeps the working certificate.
                Log.Error(ex, "The inbound servers' certificate could not be issued for {Identity}", now.ToString());
                // Null on the very first issue, when there is no working certificate to keep.
                return current;
            }
        }
    }

    /// <summary>
    /// Release every round-trip certificate the hand-outs created, and the root.
    /// A hand-out after Dispose is refused (not handed a disposed certificate).
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            // A repeated Dispose returns here, so the certificates and the root are released once.
            if (disposed) return;
            disposed = true;
            // Displaced certificates are released too, since a server may still hold one until
            // shutdown.
            foreach (var tls in tlsCertificates) tls.Dispose();
            tlsCertificates.Clear();
            current = null;
            // The root is owned by this source from construction, so disposing the source releases
            // it.
            root.Dispose();
        }
    }
}

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lab.Desktop.Web.Net;

/// <summary>The addresses and names by which devices on the local network reach this station.</summary>
public static class LanAddresses
{
    /// <summary>
    /// The unicast addresses of every network interface that is up, loopback and tunnels left out.
    /// IPv4 first; IPv6 only where it is not link-local (a link-local address needs a scope the
    /// browser cannot carry in a plain URL).
    /// </summary>
    public static IReadOnlyList<IPAddress> GetAllLanAddresses()
    {
        var found = new List<IPAddress>();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            return found;
        }

        foreach (var nic in interfaces)
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                if (IPAddress.IsLoopback(address)
                    || (address.AddressFamily == AddressFamily.InterNetworkV6 && (address.IsIPv6LinkLocal || address.IsIPv6Multicast))
                    || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    || found.Contains(address))
                {
                    continue;
                }

                found.Add(address);
            }
        }

        return [.. found.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)];
    }

    /// <summary>
    /// The station's own host names: the computer name and its multicast-DNS form
    /// (<c>name.local</c>), lower-cased as browsers send them.
    /// </summary>
    public static IReadOnlyList<string> GetStationNames()
    {
        var name = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(name))
        {
            return [];
        }

        name = name.Trim().ToLowerInvariant();
        return [name, name + ".local"];
    }
}

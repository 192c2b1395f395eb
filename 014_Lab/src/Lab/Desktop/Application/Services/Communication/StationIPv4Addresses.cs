using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lab.Desktop.Application.Services.Communication;

// the station's own IPv4 addresses and the loopback address, with no duplicates
// and nothing from an interface that is not up.
public static class StationIPv4Addresses
{
    public static IReadOnlyList<IPAddress> All()
    {
        // Loopback goes in first, so it is present even when no interface can be read.
        var addresses = new List<IPAddress> { IPAddress.Loopback };
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                {
                    // An IPv4 address seen in IPv6-mapped form is reduced to plain IPv4, so it can
                    // match an entry already listed and be kept.
                    var address = unicast.Address.IsIPv4MappedToIPv6 ? unicast.Address.MapToIPv4() : unicast.Address;
                    // IPAddress compares by value, so an address on two interfaces is listed once.
                    if (address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(address))
                        addresses.Add(address);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // the loopback entry stands alone
        }
        return addresses;
    }
}

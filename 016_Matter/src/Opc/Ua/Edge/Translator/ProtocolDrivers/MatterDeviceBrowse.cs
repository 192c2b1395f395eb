using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Matter.Core;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What browsing a Matter device found: its endpoints, the values it serves, and the number
/// of lists that were left out of the listing.
/// </summary>
internal sealed record MatterDeviceBrowse(
    IReadOnlyList<MatterBrowsedEndpoint> Endpoints,
    IReadOnlyList<MatterBrowsedValue> Values,
    int ListsLeftOut);

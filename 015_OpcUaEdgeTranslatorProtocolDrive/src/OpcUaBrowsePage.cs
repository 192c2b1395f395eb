using System.Collections.Generic;
using Opc.Ua;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One page of the nodes the server turned back for a browse, with the token
/// that names where the next page starts.
/// </summary>
internal sealed record OpcUaBrowsePage(
    IReadOnlyList<ReferenceDescription> References,
    byte[]? ContinuationPoint);

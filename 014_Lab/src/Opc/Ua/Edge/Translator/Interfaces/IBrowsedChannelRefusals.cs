using Lab.Desktop.Domain.Components.Communication.Discovery;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>A driver whose browse or scan turns some points away, and keeps them for the discovery report.</summary>
public interface IBrowsedChannelRefusals
{
    /// <summary>The points the last browse turned away, cleared as they are read.</summary>
    IReadOnlyList<DiscoveryRefusal> DrainBrowseRefusals();
}

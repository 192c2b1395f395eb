using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal static partial class ActionScripts
{
    /// <summary>
    /// The address space the built-in warm-up script runs against: it holds the one point the
    /// script names, <c>Connector.Warm.Up.Flow</c>, a good reading of 0, so every branch of the
    /// script (read, write, write-and-wait) is taken.
    /// </summary>
    private sealed class FlowAddressSpace : ILogicAddressSpace
    {
        private static readonly string[] FlowPath = ["Warm", "Up", "Flow"];

        private readonly Tag flow = new() { Name = "Flow" };

        public IReadOnlyList<LogicBrowseNode> Browse(LogicAddress? parent = null) => [];

        public LogicPointHandle Resolve(LogicAddress address)
        {
            if (address.Root != LogicRoot.Connector || !address.Segments.SequenceEqual(FlowPath, StringComparer.Ordinal))
                return null!;
            return LogicPointHandle.ForTag(flow, () => TagSnapshot.Empty with { Value = 0d, Good = true });
        }
    }
}

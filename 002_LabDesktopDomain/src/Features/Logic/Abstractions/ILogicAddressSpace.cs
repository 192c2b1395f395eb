using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions
{
    /// <summary>
    /// The logic engine's own address-space surface.
    /// </summary>
    public interface ILogicAddressSpace
    {
        /// <summary>
        /// Browses by lazy expansion.
        /// </summary>
        IReadOnlyList<LogicBrowseNode> Browse(LogicAddress? parent = null);

        /// <summary>
        /// Every point reachable from the roots; see <see cref="Flatten"/>.
        /// </summary>
        IReadOnlyList<LogicBrowseNode> AllPoints => Flatten(this);

        /// <summary>
        /// Walks the address space from its roots and collects the point nodes, to a bounded
        /// depth and a bounded share per root. A root whose browse fails contributes nothing.
        /// </summary>
        static IReadOnlyList<LogicBrowseNode> Flatten(ILogicAddressSpace space)
        {
            // Shared by every Walk call; a node is added here at most once per time the walk
            // reaches it.
            var points = new List<LogicBrowseNode>();

            int Walk(LogicAddress parent, int depth, int remaining)
            {
                // Roots are walked at depth 1, so organisational levels 1 to 8 are entered and a
                // ninth level returns nothing.
                if (depth > 8 || remaining <= 0)
                {
                    return 0;
                }

                var taken = 0;
                foreach (var node in space.Browse(parent))
                {
                    // The budget caps points collected, not nodes visited, so a branch of
                    // organisational nodes with no points never stops early.
                    if (taken >= remaining)
                    {
                        break;
                    }

                    if (node.Kind == LogicNodeKind.Point && node.Address is not null)
                    {
                        points.Add(node);
                        taken++;
                    }
                    else if (node.Kind == LogicNodeKind.Folder && node.Address is { } child)
                    {
                        // The child gets only what is left, and what it took is counted against
                        // this level, so one root's total never exceeds its share; with a share of
                        // 100 and 30 already taken, the child may take at most 70.
                        taken += Walk(child, depth + 1, remaining - taken);
                    }
                }

                return taken;
            }

            IReadOnlyList<LogicBrowseNode> roots;
            try
            {
                // If listing the roots throws, the result is an empty list rather than an
                // exception.
                roots = space.Browse(null);
            }
            catch
            {
                return points;
            }

            foreach (var root in roots)
            {
                if (root.Address is not { } rootAddress)
                {
                    continue;
                }

                // A point at the top level is added without using any share, since shares are
                // spent only inside Walk.
                if (root.Kind == LogicNodeKind.Point)
                {
                    points.Add(root);
                    continue;
                }

                if (root.Kind != LogicNodeKind.Folder)
                {
                    continue;
                }

                try
                {
                    // Each organisational root gets its own budget from
                    // LogicSuggestionPolicy.SweepShare, so one large root cannot crowd out the
                    // others.
                    Walk(rootAddress, 1, LogicSuggestionPolicy.SweepShare(rootAddress.Root));
                }
                catch
                {
                    // A faulting root costs its own slice; the other roots still contribute.
                }
            }

            return points;
        }

        /// <summary>
        /// Parses and resolves one concrete address.
        /// </summary>
        LogicPointHandle Resolve(LogicAddress address);
    }

    /// <summary>
    /// Classifies what points into a logic artefact before it is removed.
    /// </summary>
    public interface ILogicReferenceService
    {
        /// <summary>
        /// What points into the variable with the given id.
        /// </summary>
        Task<IReadOnlyList<LogicUsage>> FindVariableUsagesAsync(Guid variableId, CancellationToken cancellationToken = default);

        /// <summary>
        /// What points into the alarm with the given id.
        /// </summary>
        Task<IReadOnlyList<LogicUsage>> FindAlarmUsagesAsync(Guid alarmId, CancellationToken cancellationToken = default);

        /// <summary>
        /// What points into the action with the given id; by default, nothing.
        /// </summary>
        Task<IReadOnlyList<LogicUsage>> FindActionUsagesAsync(Guid actionId, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<LogicUsage>>(System.Array.Empty<LogicUsage>());
    }

    /// <summary>
    /// The logic module's single path for writing one address.
    /// </summary>
    public interface ILogicWriteFunnel
    {
        /// <summary>
        /// Writes a value to a variable.
        /// </summary>
        Task<LogicWriteOutcome> WriteMemoryAsync(
            VariableDefinition variable,
            object? value,
            string source = "Operator",
            Guid? owner = null,
            LogicWriteKind kind = LogicWriteKind.Ordinary,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes an engineering value to a tag.
        /// </summary>
        Task<LogicWriteOutcome> WriteTagAsync(
            Components.Communication.Entities.Tag tag,
            object? engineering,
            string source = "Operator",
            Guid? owner = null,
            LogicWriteKind kind = LogicWriteKind.Ordinary,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a device value to the tag with the given key.
        /// </summary>
        Task<LogicWriteOutcome> WriteTagDeviceValueAsync(
            string tagKey,
            object? deviceValue,
            string source = "Operator",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes a named command on a device with the given inputs. The default reports
        /// <see cref="LogicCommandStatus.RuntimeUnavailable"/>, for implementations that cannot
        /// issue commands to equipment.
        /// </summary>
        Task<LogicCommandOutcome> InvokeDeviceCommandAsync(
            string deviceName,
            string commandName,
            System.Collections.Generic.IReadOnlyList<object?> inputs,
            string source = "Operator",
            CancellationToken cancellationToken = default)
            => Task.FromResult(new LogicCommandOutcome(
                LogicCommandStatus.RuntimeUnavailable,
                null,
                "this station has no Logic funnel, so nothing can be issued to the equipment"));
    }
}

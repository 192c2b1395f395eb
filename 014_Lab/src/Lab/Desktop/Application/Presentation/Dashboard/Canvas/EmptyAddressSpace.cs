/*
 * Implements ILogicAddressSpace with no contents: browsing and listing points return empty lists,
 * and resolving any non-null address returns null, so callers can use the shared Instance where no
 * logic exists.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>The address space of nothing: a presenter with no logic behind it.</summary>
public sealed class EmptyAddressSpace : ILogicAddressSpace
{
    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private EmptyAddressSpace()
    {
    }

    public IReadOnlyList<LogicBrowseNode> Browse(LogicAddress? parent = null) => [];

    public IReadOnlyList<LogicBrowseNode> AllPoints => [];

    public LogicPointHandle? Resolve(LogicAddress address)
    {
        // A null address still throws rather than quietly resolving to null.
        ArgumentNullException.ThrowIfNull(address);
        return null;
    }

    public static EmptyAddressSpace Instance { get; } = new();
}

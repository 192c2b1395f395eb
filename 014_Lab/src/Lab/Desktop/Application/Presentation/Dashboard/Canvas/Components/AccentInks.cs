using Admission;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public static class AccentInks
{
    /// <summary>
    /// The address-domain style lookup: the signal's current value as a CSS color, or null when
    /// the address is unbound, bad, or its value is not a color.
    /// </summary>
    public static string? Read(AccentSource source, string? address, ILogicAddressSpace? addressSpace)
    {
        // Any source other than Address, or no address space, means there is no live accent color.
        if (source != AccentSource.Address || addressSpace is null)
        {
            return null;
        }

        var parsed = Domain.Features.Logic.Primitives.LogicAddress.TryParse(address);
        // An address that fails to parse and one that resolves to nothing both end as null.
        var handle = parsed is null ? null : addressSpace.Resolve(parsed);
        if (handle is null)
        {
            return null;
        }

        // Refresh before checking quality, so the check and the read use the current value.
        handle.Refresh();
        if (!handle.Good())
        {
            return null;
        }

        // Trimmed before the color check, so a value with surrounding spaces can still pass.
        var paint = global::Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion
            .ToText(handle.ReadValue())?.Trim();
        return IsCanvasPaint(paint) ? paint : null;
    }

    internal static bool IsCanvasPaint(string? paint)
    {
        // Signal data is untrusted text that lands inside an SVG element: only a safe color
        // token may win (a closing quote in it would break out of the stroke attribute), and
        // a var() reference is refused.
        return SvgSanitizer.IsSafeColor(paint) && !paint!.StartsWith("var(", StringComparison.OrdinalIgnoreCase);
    }
}

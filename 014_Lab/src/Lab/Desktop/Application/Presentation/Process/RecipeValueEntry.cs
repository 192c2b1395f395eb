using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One recipe cell's presentation and edit contract &#8212; the exact pair a cell binds.
///
/// <para>The grids hold the literal value but the cell shows and accepts it in the operator's
/// configured separator; this class is the one translation between them.</para></summary>
public static class RecipeValueEntry
{
    /// <summary>For display: the literal recipe value, in the operator's separator &#8212; only
    /// Decimal channels are affected, every other type is shown byte for byte as it is
    /// stored.</summary>
    public static string Shown(
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model,
        Guid channelId,
        string? literal,
        DecimalSeparatorStyle separator)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A channel missing from the model is treated as non-decimal, so its literal shows
        // unchanged; null shows as empty.
        return !IsDecimal(model, channelId) ? literal ?? string.Empty : StationDecimal.Show(literal, separator);
    }

    /// <summary>For edit: the typed cell content as the literal recipe value to store.</summary>
    public static string Taken(
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model,
        Guid channelId,
        string? typed,
        DecimalSeparatorStyle separator)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The reverse of Shown: only Decimal channels are converted, and null typed content is
        // stored as empty.
        return !IsDecimal(model, channelId) ? typed ?? string.Empty : StationDecimal.Take(typed, separator);
    }

    private static bool IsDecimal(Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model, Guid channelId) =>
        model.FindChannel(channelId) is { DataType: ApplicationDataType.Real };
}

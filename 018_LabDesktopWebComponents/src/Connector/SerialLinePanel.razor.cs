using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The serial <strong>line</strong>: the computer's port plus its protocol conversation,
/// and the devices that conversation reaches. Readable to every operator so the settings
/// in force on the site can be seen; editing them is gated by the connector configure permission.
/// </summary>
public partial class SerialLinePanel
{
    [Parameter, EditorRequired] public Lab.Desktop.Web.Components.Pages.Connector Page { get; set; } = default!;
    [Parameter, EditorRequired] public SerialLineNode Line { get; set; } = default!;

    /// <summary>The bus is editable here only while no sweep is running.</summary>
    private bool CanEditPhysical => Line.CanEditPhysicalSettings && !Page.IsDiscovering;

    /// <summary>The plain-language cause summary for this line's devices, shown beneath the
    /// health readout so an occupant is told WHY a device shows Fault without hovering each
    /// row. Empty (nothing renders) while there is no cause to report.
    /// </summary>
    private IReadOnlyList<string> DeviceErrorSummary
    {
        get
        {
            var summary = Line.DeviceErrorSummary(LayerText);
            // A null or empty summary yields no sentences, so the summary block renders nothing.
            return summary is { Length: > 0 } ? [summary] : [];
        }
    }

    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = default!;

    /// <summary>Scan-row result text shown in the result cell.</summary>
    private string ScanResultText(DiscoveredDeviceItem item) =>
        item.IsAlreadyConfigured ? L["Scan_AlreadyConfigured"] : item.SelectionSummary(LayerText);

    private void SetName(string value)
    {
        // Every edit checks the configure permission before it mutates Line, so a refused edit
        // leaves the node unchanged and nothing is committed.
        if (Page.ConfigureEditRefused()) return;
        Line.Name = value;
        Page.CommitSerialLineEdit(Line);
    }

    private void SetPhysical(Action mutate)
    {
        // Physical settings are refused both while a sweep runs and when the line reports them
        // non-editable; the markup disables the fields too, but this check holds even if a change
        // event still arrives.
        if (!CanEditPhysical || Page.ConfigureEditRefused()) return;
        // Mutate first, then commit, so the commit carries the new value.
        mutate();
        Page.CommitSerialLineEdit(Line);
    }

    private void SetTransactionInterval(int value)
    {
        // The interval is gated only by the sweep and the permission, not by
        // CanEditPhysicalSettings, so it stays editable on a line whose physical settings are
        // locked.
        if (Page.IsDiscovering || Page.ConfigureEditRefused()) return;
        Line.MinimumTransactionIntervalMs = value;
        Page.CommitSerialLineEdit(Line);
    }

    /// <summary>
    /// Any health value without its own case, including ones added later, shows as Neutral.
    /// </summary>
    private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral,
    };

    /// <summary>
    /// Icon code points for the panel's buttons, built once and shared by every instance.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string DiscoverGlyph = char.ConvertFromUtf32(0xEFA3);
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);
    private static readonly string RefreshGlyph = char.ConvertFromUtf32(0xE16F);
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
}

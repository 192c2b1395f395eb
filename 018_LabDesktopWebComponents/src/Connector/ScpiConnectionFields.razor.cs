/*
 * Code-behind for a Blazor component that edits the connection fields of one device. The parent
 * connector page and the device come in as required parameters. Every edit passes through Set,
 * which lets the page veto the edit before the change is applied and then committed.
 */
using Lab.Desktop.Domain;
using Lab.Desktop.Domain.Components;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

public partial class ScpiConnectionFields : ComponentBase
{
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = null!;
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    /// <summary>
    /// Runs the mutation only when the page does not refuse the edit, and commits the device
    /// afterwards so the commit sees the changed values. A refused edit is neither applied nor
    /// committed.
    /// </summary>
    private void Set(Action mutate)
    {
        if (Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitDeviceEdit(Device);
    }
}

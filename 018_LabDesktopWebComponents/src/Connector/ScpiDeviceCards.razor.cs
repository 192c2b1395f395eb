/*
 * Code-behind for a Blazor component that shows cards for one device, with the parent connector
 * page and the device passed in as required parameters. It reads the instrument identity from the
 * page's connector workspace. Like the fields component, it routes every edit through a guarded
 * Set.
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

public partial class ScpiDeviceCards : ComponentBase
{
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = null!;
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    /// <summary>
    /// Asked of the workspace on each read, so it reflects the workspace's current answer. Null
    /// means the workspace returned no identity for this device.
    /// </summary>
    private string? Identity => Page.ConnectorWorkspace.InstrumentIdentity(Device);

    /// <summary>
    /// The page's refusal check comes first, so a refused edit changes nothing and commits nothing.
    /// Otherwise the mutation runs before the commit.
    /// </summary>
    private void Set(Action mutate)
    {
        if (Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitDeviceEdit(Device);
    }
}

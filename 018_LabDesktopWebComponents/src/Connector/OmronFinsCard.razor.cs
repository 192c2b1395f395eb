/*
 * Blazor code-behind that edits one device node for a parent connector page; changes made through
 * Set first check with the page, then apply the change, then commit the device back to the page.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;
using AppConnector = Lab.Desktop.Application.Resources.ConnectorStrings;
using Microsoft.AspNetCore.Components;
using DeviceNodeModel = Lab.Desktop.Application.Presentation.Connector.DeviceNode;

namespace Lab.Desktop.Web.Components.Connector;

public partial class OmronFinsCard
{
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    [Parameter, EditorRequired] public DeviceNodeModel Device { get; set; } = default!;

    private void Set(Action mutate)
    {
        // When the page refuses editing, the change is skipped and nothing is committed.
        if (Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitDeviceEdit(Device);
    }

    [Inject] private IStringLocalizer<AppConnector> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;
}

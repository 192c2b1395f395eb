using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using AppStrings = Lab.Desktop.Application.Resources.ConnectorStrings;
using WebStrings = Lab.Desktop.Web.Resources.ConnectorStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The stage's source fields for a <see cref="ConnectorTagType.Generic"/> tag:
/// the row mode, the optional read request, the message filter, the
/// extraction, the optional start/length, the separator, the field, and the
/// pattern.
/// </summary>
public partial class GenericTagSourceFields
{
    /// <summary>The workspace.</summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = default!;

    /// <summary>The tag whose source is shown.</summary>
    [Parameter, EditorRequired]
    public ChannelNode Tag { get; set; } = default!;
    /// <summary>
    /// Every field change of this panel goes through here, so a refused edit leaves the tag
    /// untouched and an accepted one is saved to the tag's device.
    /// </summary>
    private void Commit(Action mutate)
    {
        // Checked before the mutation runs, so a refusal never leaves a changed but unsaved tag.
        if (Page.ConfigureEditRefused())
        {
            return;
        }

        mutate();
        // If no device holds the tag, the change stays on the tag and nothing is committed.
        DeviceNode? device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        if (device is not null)
        {
            Page.CommitTagEdit(device);
        }
    }

    /// <summary>The option names of the application layer.</summary>
    [Inject]
    private IStringLocalizer<AppStrings> LayerText { get; set; } = default!;

    /// <summary>The texts of this page.</summary>
    [Inject]
    private IStringLocalizer<WebStrings> L { get; set; } = default!;
}

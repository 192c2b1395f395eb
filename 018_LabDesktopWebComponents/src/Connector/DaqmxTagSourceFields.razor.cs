using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The DAQmx source editor for a device tag. Edits fields on <see cref="Tag"/> and commits the
/// owning device through the page's refused-aware path.
/// </summary>
public partial class DaqmxTagSourceFields
{
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;

    [Parameter, EditorRequired] public ChannelNode Tag { get; set; } = null!;

    /// <summary>Measurement edits route through the node so it can adjust the settings that
    /// depend on the measurement.</summary>
    private void CommitMeasurement(DaqmxMeasurement measurement) => Commit(
        () =>
        {
            Tag.DaqmxMeasurement = measurement;
            // Runs after the new measurement is set, so the node adjusts its dependent settings
            // from the new value rather than the old one.
            Tag.OnDaqmxMeasurementChanged();
        });

    /// <summary>Apply a DAQmx edit unless editing is refused, then commit the tag's device.</summary>
    private void Commit(Action mutate)
    {
        // A refused edit returns before mutating, so the tag is left exactly as it was and nothing
        // is committed.
        if (Page.ConfigureEditRefused())
        {
            return;
        }

        mutate();
        var device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        // A tag with no owning device is still changed in memory but never committed.
        if (device is not null)
        {
            Page.CommitTagEdit(device);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The tree's single <b>Drivers</b> node — the one folder every <see cref="DriverGroupNode" />
/// sits under. A tree node only: the drivers it collects are <see cref="Driver" /> entities.
/// </summary>
public sealed class DriversFolderNode
{
    /// <summary>The folder's display name, in the UI language.</summary>
    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Drivers_Title"];
    }

    /// <summary>The folder's tree glyph — <see cref="NodeGlyphs.Driver" />.</summary>
    public string Glyph => NodeGlyphs.Driver;

    /// <summary>
    /// Replaces the drivers this node holds. See <see cref="Drivers" /> and <see cref="Catalog" />
    /// for what each list means.
    /// </summary>
    /// <param name="groups">The project's driver groups.</param>
    public void SetDrivers(IEnumerable<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var all = groups.ToList();

        // The drivers that stand in the tree, in the given order.
        Drivers = [.. all.Where(group => group.StandsInTree)];

        // Every listed driver, whether it stands in the tree or not.
        Catalog = [.. all.Where(group => group.IsListed)];
    }

    /// <summary>True when no driver stands in the tree.</summary>
    public bool IsEmpty => Drivers.Count == 0;

    /// <summary>The drivers that stand in the tree.</summary>
    public IReadOnlyList<DriverGroupNode> Drivers { get; private set; } = [];

    /// <summary>
    /// Every listed driver group — everything that stands in the tree plus the listed drivers
    /// that do not. <see cref="Summary" /> counts drivers off this list.
    /// </summary>
    public IReadOnlyList<DriverGroupNode> Catalog { get; private set; } = [];

    /// <summary>How many devices the drivers in the tree hold.</summary>
    public int DeviceCount => Drivers.Sum(driver => driver.Devices.Count);

    /// <summary>How many serial lines the drivers in the tree hold.</summary>
    public int SerialLineCount => Drivers.Sum(driver => driver.SerialLines.Count);

    /// <summary>
    /// Whether the project is reachable — the worst of every driver's
    /// <see cref="DriverGroupNode.Health" />, see <see cref="ConnectionHealthRollup" />.
    /// </summary>
    public ConnectionHealth Health =>
        ConnectionHealthRollup.Of(Drivers.Select(driver => driver.Health));

    /// <summary>The device count, in the UI language.</summary>
    public string DeviceSummary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var count = DeviceCount;
        return count == 1 ? text["Tree_OneDevice"] : text["Tree_ManyDevices", count];
    }

    /// <summary>
    /// The <b>Drivers</b> folder's summary line, in the UI language — the drivers, the serial lines
    /// among them, and the devices.
    /// </summary>
    /// <param name="text">The localizer.</param>
    /// <returns>A line like <c>"2 drivers, 3 serial lines and 12 devices"</c>.</returns>
    public string Summary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The drivers are counted off the catalog, not the standing drivers.
        var driverCount = Catalog.Count;
        var drivers = driverCount == 1 ? text["Registry_OneDriver"] : text["Registry_ManyDrivers", driverCount];
        var devices = DeviceSummary(text);

        // Serial lines are named only when there is at least one.
        var serialLines = SerialLineCount;
        // With no lines the summary drops to the two-part form, e.g. "2 drivers and 12 devices".
        if (serialLines == 0)
        {
            return text["Registry_DriversAndDevices", drivers, devices];
        }

        var serialLineText = serialLines == 1 ? text["Tree_OneLine"] : text["Tree_ManyLines", serialLines];
        return text["Registry_DriversLinesAndDevices", drivers, serialLineText, devices];
    }
}

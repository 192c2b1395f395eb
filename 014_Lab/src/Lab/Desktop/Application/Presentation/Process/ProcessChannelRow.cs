using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The declared settings of one channel inside a process.</summary>
public sealed class ProcessChannelRow
{
    public ProcessChannelRow(ProcessChannel channel) => Channel = channel;

    /// <summary>The underlying domain entity, with a name locked to its tag.</summary>
    public ProcessChannel Channel { get; }

    // The page binds these properties by name, so the members must literally be
    // Number/Name/Alias/AllowUnitAlias/Role/DataType/EngineeringUnit/ColorHex/ChartGroup.
    public int Number
    {
        get => Channel.Number;
        set => Channel.Number = value;
    }

    /// <summary>The order tag's NodeId, <c>ch&lt;n&gt;_data</c>; locked.</summary>
    public string Name { get => Channel.Name; set => Channel.Name = value; }

    public string? Alias
    {
        get => Channel.Alias;
        // Blank input is stored as null and other input is trimmed, so "  " clears the alias and "
        // A " is saved as "A".
        set => Channel.Alias = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public bool AllowUnitAlias
    {
        get => Channel.AllowUnitAlias;
        set => Channel.AllowUnitAlias = value;
    }

    public static IReadOnlyList<ChannelRole> Roles { get; } = Enum.GetValues<ChannelRole>();

    public ChannelRole Role { get => Channel.Role; set => Channel.Role = value; }

    /// <summary>
    /// Only data types that can take a tag are offered, so the page cannot pick one a channel tag
    /// cannot carry.
    /// </summary>
    public static IReadOnlyList<ApplicationDataType> DataTypes { get; } =
        [.. Enum.GetValues<ApplicationDataType>().Where(ApplicationDataTypeCompatibility.CanTakeATag)];

    public ApplicationDataType DataType
    {
        get => Channel.DataType;
        set => Channel.DataType = value;
    }

    public string? EngineeringUnit { get => Channel.EngineeringUnit; set => Channel.EngineeringUnit = value; }

    public string? ColorHex
    {
        get => Channel.ColorHex;
        // As with Alias, blank input clears the color and lets the chart use its default pen.
        set => Channel.ColorHex = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public string? ChartGroup
    {
        get => Channel.ChartGroup;
        // Blank input clears the group rather than storing an empty group name.
        set => Channel.ChartGroup = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

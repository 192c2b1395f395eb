/*
 * Describes a numbered channel of a process model along with its naming, data type and display
 * settings. The copy constructor copies all non-identity properties onto a new Id, without ModelId
 * or Model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcessChannel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required int Number { get; set; }
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public bool AllowUnitAlias { get; set; }
    public ChannelRole Role { get; set; }
    public ApplicationDataType DataType { get; set; } = ApplicationDataType.Real;
    public string? EngineeringUnit { get; set; }
    public string? ColorHex { get; set; }
    public string? ChartGroup { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// Falls back to Name when Alias is null, empty or only whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Alias) ? Name : Alias;

    public string DisplayLabel => DisplayLabelFor(Number, Name);

    public ProcessChannel()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without an object initializer, since
    /// it assigns Number and Name itself.
    /// </summary>
    [SetsRequiredMembers]
    public ProcessChannel(ProcessChannel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        Number = source.Number;
        Name = source.Name;
        Alias = source.Alias;
        AllowUnitAlias = source.AllowUnitAlias;
        Role = source.Role;
        DataType = source.DataType;
        EngineeringUnit = source.EngineeringUnit;
        ColorHex = source.ColorHex;
        ChartGroup = source.ChartGroup;
        Order = source.Order;
    }

    /// <summary>
    /// Uses Name, not Alias, so Number 3 with Name "Temp" gives "Ch3 · Temp".
    /// </summary>
    public static string DisplayLabelFor(int number, string name) =>
        $"Ch{number} · {name}";
}

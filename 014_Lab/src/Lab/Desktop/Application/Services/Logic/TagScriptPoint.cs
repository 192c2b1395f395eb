using System;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Logic;

/// <summary>
/// Published per-tag snapshot exposed to runtime scripts. Wraps the tag's published
/// reading, with the raw, scaled and value pipeline intermediates included.
/// </summary>
internal sealed class TagScriptPoint
{
    /// <summary>
    /// Every value member reads through this one reading, so all of them describe the same
    /// publication and never mix two.
    /// </summary>
    private readonly TagSnapshot _reading;

    public TagScriptPoint(Tag tag, TagSnapshot reading)
    {
        // The Tag is kept for runtime code in this assembly; scripts see only the public members
        // below.
        Tag = tag;
        // Name and unit are copied at construction, so a later edit of the tag does not change
        // what this snapshot reports.
        Name = tag.Name;
        EngineeringUnit = tag.EngineeringUnit;
        _reading = reading;
    }

    internal Tag Tag { get; }

    /// <summary>Tehnologic name, as the script sees it.</summary>
    public string Name { get; }

    public string EngineeringUnit { get; }

    public object? ValueObject => _reading.ValueObject;

    public object? ValueRaw => _reading.ValueRaw;

    public double? ValueScaled => _reading.ValueScaled;

    public double? ValueCalibrated => _reading.ValueCalibrated;

    public double? ValueLimited => _reading.ValueLimited;

    public double? ValueRounded => _reading.ValueRounded;

    public object? Value => _reading.Value;

    /// <summary>The published reading coerced to bool, or null when none / not convertible.</summary>
    public bool? ValueToBool() => _reading.ValueToBool();

    /// <summary>The published reading coerced to a whole number, or null when none / not convertible.</summary>
    public long? ValueToInteger() => _reading.ValueToInteger();

    /// <summary>The published reading coerced to a double, or null when none / not convertible.</summary>
    public double? ValueToReal() => _reading.ValueToReal();

    /// <summary>The published reading as text, or null when there is none.</summary>
    public string? ValueToString() => _reading.ValueToString();

    /// <summary>The published reading coerced to a date-time, or null when none / not convertible.</summary>
    public DateTimeOffset? ValueToDateTime() => _reading.ValueToDateTime();

    /// <summary>
    /// True only when the published reading is marked good; the value members can still return data
    /// when this is false.
    /// </summary>
    public bool State() => _reading.Good;

    public DateTimeOffset? SourceTimeStamp() => _reading.SourceTimestamp;

    public DateTimeOffset? ApplicationTimeStamp() => _reading.ApplicationTimestamp;
}

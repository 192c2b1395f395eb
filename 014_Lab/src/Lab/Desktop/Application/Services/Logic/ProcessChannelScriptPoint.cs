using Reporting;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Services.Logic;

/// <summary>
/// A script-observable point whose engineering value is supplied by an explicit read function.
/// </summary>
/// <remarks>
/// This object exposes value and quality members only. It has no Source or write members.
/// </remarks>
internal sealed class ProcessChannelScriptPoint
{
    #region Fields

    /// <summary>
    /// Holds the source as an untyped object. Type checks against Tag and VariableDefinition decide
    /// which tag or variable metadata is available.
    /// </summary>
    private readonly object _source;

    private readonly System.Func<object> _read;

    private readonly System.Func<bool> _good;

    private readonly System.Action _refresh;

    private readonly bool _tagBinding;

    private readonly bool _variableBinding;

    /// <summary>
    /// Null means unpinned, and every member then reads the source live.
    /// </summary>
    private PinnedReading _pinned;

    #endregion

    #region Constructors

    /// <summary>
    /// Initialises a process-channel member surface.
    /// </summary>
    public ProcessChannelScriptPoint(
        object source,
        System.Func<object> read,
        System.Func<bool> good,
        System.Action refresh,
        bool tagBinding,
        bool variableBinding,
        string name,
        string engineeringUnit)
    {
        _source = source;
        _read = read;
        _good = good;
        _refresh = refresh;
        _tagBinding = tagBinding;
        _variableBinding = variableBinding;
        Name = name;
        EngineeringUnit = engineeringUnit;
    }

    #endregion

    #region Record

    /// <summary>
    /// Captures value, quality, a tag snapshot and a variable stamp together, so that all members
    /// agree on a single moment.
    /// </summary>
    private sealed record PinnedReading(object Value, bool Good, TagSnapshot Tag, System.DateTimeOffset? VariableStamp);

    #endregion

    #region Surface Properties

    /// <summary>
    /// Gets the point name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the engineering unit carried as channel-owned input metadata.
    /// </summary>
    public string EngineeringUnit { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Pins the point value and quality. However many scalar properties a script reads afterwards, they all
    /// describe the same frozen moment, and the run resolves no source again to obtain them.
    /// </summary>
    public ProcessChannelScriptPoint Pin()
    {
        // The tag snapshot is taken before the value and quality delegates run, so a source that
        // changes in between can leave the tag members and Value out of step.
        TagSnapshot tag = (_source as Tag)?.Snapshot();

        // Replaces any earlier pin. Calling Pin again captures a new moment rather than keeping
        // the old one.
        _pinned = new PinnedReading(
            _read(),
            _good(),
            tag,
            (_source as VariableDefinition)?.ApplicationTimeStamp());

        // Returns the same instance, so pinning mutates the shared point rather than producing a
        // copy.
        return this;
    }

    /// <summary>
    /// When pinned this uses only the stored snapshot, even if that snapshot is null because the
    /// source is not a tag.
    /// </summary>
    private TagSnapshot TagReading =>
        _pinned is { } pinned ? pinned.Tag : (_source as Tag)?.Snapshot();

    #endregion

    #region Script-Exposed Point Members

    /// <summary>Gets the normalised engineering value.</summary>
    public object Value => _pinned is { } pinned ? pinned.Value : _read();

    /// <summary>Gets the raw scaled source value.</summary>
    public object ValueObject => TagReading is { } reading ? reading.ValueObject : Value;

    /// <summary>Gets the raw source value.</summary>
    public object ValueRaw => TagReading is { } reading ? reading.ValueRaw : Value;

    /// <summary>Gets the scaled numeric value.</summary>
    public double? ValueScaled => TagReading is { } reading ? reading.ValueScaled : ValueConversion.ToReal(Value);

    /// <summary>Gets the calibrated numeric value.</summary>
    public double? ValueCalibrated => TagReading is { } reading ? reading.ValueCalibrated : ValueConversion.ToReal(Value);

    /// <summary>Gets the limited numeric value.</summary>
    public double? ValueLimited => TagReading is { } reading ? reading.ValueLimited : ValueConversion.ToReal(Value);

    /// <summary>Gets the rounded numeric value.</summary>
    public double? ValueRounded => TagReading is { } reading ? reading.ValueRounded : ValueConversion.ToReal(Value);

    /// <summary>Converts the value to a Boolean.</summary>
    public bool? ValueToBool() => ValueConversion.ToBool(Value);

    /// <summary>Converts the value to an integer.</summary>
    public long? ValueToInteger() => ValueConversion.ToInteger(Value);

    /// <summary>Converts the value to a double.</summary>
    public double? ValueToReal() => ValueConversion.ToReal(Value);

    /// <summary>Converts the value to text.</summary>
    public string ValueToString() => ValueConversion.ToText(Value);

    /// <summary>Converts the value to a timestamp.</summary>
    public System.DateTimeOffset? ValueToDateTime() => ValueConversion.ToDateTime(Value);

    /// <summary>Gets whether the value is usable.</summary>
    public bool State() => _pinned is { } pinned ? pinned.Good : _good();

    /// <summary>Gets the source timestamp when one is available.</summary>
    public System.DateTimeOffset? SourceTimeStamp() => TagReading?.SourceTimestamp;

    /// <summary>Gets the application timestamp when one is available.</summary>
    public System.DateTimeOffset? ApplicationTimeStamp() =>
        TagReading?.ApplicationTimestamp ?? (_pinned?.VariableStamp ?? (_source as VariableDefinition)?.ApplicationTimeStamp());

    /// <summary>Forgets the pinned reading and asks the source to refresh.</summary>
    public void Refresh()
    {
        // The pin is cleared before the refresh runs, so reads made during or after the refresh
        // see live values. A null refresh delegate is allowed.
        _pinned = null;
        _refresh?.Invoke();
    }

    /// <summary>Gets the member names the script surface browses for this point.</summary>
    public System.Collections.Generic.IReadOnlyList<string> BrowseMembers =>
        _tagBinding ? LogicAddressSpace.TagReadMembers
        : _variableBinding ? LogicAddressSpace.VariableReadMembers
        : System.Array.Empty<string>();

    #endregion

    /// <summary>The engineering members this point exposes: a script must not split a value expression on them.</summary>
    public System.Collections.Generic.IReadOnlySet<string> ReadSurface =>
        _tagBinding ? LogicScriptHelpers.TagMemberNames
        : _variableBinding ? LogicScriptHelpers.VariableMemberNames
        : EmptyReadSurface;

    /// <summary>
    /// Shared across all instances. It is never changed after initialization, so sharing it is
    /// harmless.
    /// </summary>
    private static System.Collections.Generic.IReadOnlySet<string> EmptyReadSurface { get; } = new System.Collections.Generic.HashSet<string>();
}

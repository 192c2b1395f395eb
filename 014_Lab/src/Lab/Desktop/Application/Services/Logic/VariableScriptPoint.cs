using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Services.Logic;

/// <summary>
/// One variable's current reading as a logic script sees it, shaped like a
/// linked OPC point: <c>.value</c>/<c>.valueToInteger()</c> and so on.
/// </summary>
internal sealed class VariableScriptPoint
{
    /// <summary>
    /// The reading is taken once at construction, so every accessor on this point reports the same
    /// snapshot even if the runtime writes the variable meanwhile.
    /// </summary>
    private readonly VariableSnapshot _reading;

    /// <summary>
    /// Name and unit are copied from the definition here rather than read through it later.
    /// </summary>
    public VariableScriptPoint(VariableDefinition variable, VariableSnapshot reading)
    {
        Variable = variable;
        Name = variable.Name;
        EngineeringUnit = variable.EngineeringUnit;
        _reading = reading;
    }

    internal VariableDefinition Variable { get; }

    /// <summary>
    /// The raw value, exactly what the runtime holds — the same contract as a
    /// linked OPC point's <c>.value</c>.
    /// </summary>
    public object? Value => _reading.Value;

    /// <summary>
    /// Each conversion returns null when the snapshot value cannot be read as that type, leaving
    /// the script to decide what a missing value means.
    /// </summary>
    public bool? ValueToBool() => _reading.ValueToBool();

    public long? ValueToInteger() => _reading.ValueToInteger();

    public double? ValueToReal() => _reading.ValueToReal();

    public string? ValueToString() => _reading.ValueToString();

    public DateTimeOffset? ValueToDateTime() => _reading.ValueToDateTime();

    /// <summary>
    /// Whether the value is usable: it has been written at least once and its
    /// upstream source reports good data.
    /// </summary>
    public bool State() => _reading.Good;

    /// <summary>
    /// When the runtime last wrote the value. <c>null</c> until it is first
    /// written, mirroring a linked point's application timestamp.
    /// </summary>
    public DateTimeOffset? ApplicationTimeStamp() => _reading.ApplicationTimestamp;

    /// <summary>The local variable's name, for reading error messages.</summary>
    public string Name { get; }

    /// <summary>
    /// The variable's unit as the user typed it.
    /// </summary>
    public string EngineeringUnit { get; }
}

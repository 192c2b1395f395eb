using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// One concrete addressable point, summarised from any reader snapshot.
/// <see cref="Target"/> is whatever the caller's write route takes; the engine never
/// interprets it.
/// </summary>
/// <remarks>
/// A handle either wraps a snapshot (<see cref="ForTag"/>/<see cref="ForVariable"/>)
/// or a read-and-good lambda pair. <see cref="Refresh"/> runs the optional refresh
/// delegate, then re-reads the wrapped snapshot.
/// </remarks>
public sealed class LogicPointHandle
{
    /// <summary>
    /// Only one pair is set: read and good for a lambda handle, or pin for a snapshot handle;
    /// refresh may accompany either.
    /// </summary>
    private readonly Func<object?>? _read;
    private readonly Func<bool>? _good;
    private readonly Action? _refresh;
    private readonly Func<object?>? _pin;
    private object? _reading;

    /// <summary>A handle over arbitrary reader/good lambdas for <paramref name="target"/>.</summary>
    public LogicPointHandle(
        object target, Func<object?> read, Func<bool> good, Action? refresh = null)
    {
        Target = target;
        _read = read;
        _good = good;
        _refresh = refresh;
    }

    private LogicPointHandle(object target, Action? refresh, Func<object?> pin)
    {
        Target = target;
        _refresh = refresh;
        _pin = pin;
        // The snapshot is taken once at construction; later reads see that pinned value until
        // Refresh runs.
        _reading = pin();
    }

    /// <summary>A handle over one tag's snapshot.</summary>
    public static LogicPointHandle ForTag(
        object target, Func<TagSnapshot> reading, Action? refresh = null) =>
        new(target, refresh, () => reading());

    /// <summary>A handle over one variable's snapshot.</summary>
    public static LogicPointHandle ForVariable(object target, Func<VariableSnapshot> reading) =>
        new(target, null, () => reading());

    /// <summary>
    /// What a writer takes to address the point.
    /// </summary>
    public object Target { get; }

    /// <summary>The point's typed data kind.</summary>
    public ApplicationDataType? AssetPicture { get; init; }

    /// <summary>The wrapped tag snapshot, or null when this handle was built otherwise.</summary>
    public TagSnapshot? TagReading => _reading as TagSnapshot;

    /// <summary>The wrapped variable snapshot, or null when this handle was built otherwise.</summary>
    public VariableSnapshot? VariableReading => _reading as VariableSnapshot;

    /// <summary>The current value, through whichever reader built the handle.</summary>
    public object? ReadValue() => _reading switch
    {
        TagSnapshot tag => tag.Value,
        VariableSnapshot variable => variable.Value,
        _ => _read?.Invoke(),
    };

    /// <summary>Whether the current reading carries a good quality.</summary>
    public bool Good() => _reading switch
    {
        TagSnapshot tag => tag.Good,
        VariableSnapshot variable => variable.Good,
        _ => _good?.Invoke() ?? false,
    };

    /// <summary>Run the refresh delegate, then re-read the wrapped snapshot.</summary>
    public void Refresh()
    {
        // Refresh runs before the re-pin so the new snapshot reflects whatever the refresh
        // delegate updated.
        _refresh?.Invoke();
        // Lambda-built handles have no pin and read live on every call, so there is nothing to
        // re-take.
        if (_pin is not null)
        {
            _reading = _pin();
        }
    }
}

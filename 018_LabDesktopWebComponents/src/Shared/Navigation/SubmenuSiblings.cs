using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// One menu's rows. A submenu opens when reached rather than when clicked, and
/// folds again once another row's submenu opens — two open at once
/// would be two lists guessing which one is meant.
/// </summary>
/// <remarks>
/// The pause is how you point at a row and then move toward its submenu without losing
/// it. <see cref="Nested"/> carries the same agreement one level down, which is the step
/// a sub-submenu's rows need.
/// </remarks>
public sealed class SubmenuSiblings
{
    /// <summary>
    /// What pointing at a row and moving toward its submenu is allowed to take.
    /// </summary>
    public static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// By default each wait is the real 300 ms delay, and it can be cancelled.
    /// </summary>
    public SubmenuSiblings()
        : this(cancellationToken => Task.Delay(CloseDelay, cancellationToken))
    {
    }

    /// <remarks>For tests, which cannot wait out <see cref="CloseDelay"/> per assertion.</remarks>
    public SubmenuSiblings(Func<CancellationToken, Task> pause)
    {
        ArgumentNullException.ThrowIfNull(pause);
        _pause = pause;
    }

    private readonly Func<CancellationToken, Task> _pause;
    private MenuItem? _open;
    private MenuItem? _waiting;

    /// <summary>
    /// The agreement one level further down: a submenu's own rows share with each other,
    /// and nothing with the rows outside it.
    /// </summary>
    public SubmenuSiblings Nested() => new(_pause);

    /// <summary>
    /// How long a submenu is given to be reached.
    /// </summary>
    internal Task PauseAsync(CancellationToken cancellationToken) => _pause(cancellationToken);

    /// <summary>Whether some other row's submenu is the one open right now.</summary>
    internal bool AnotherIsOpen(MenuItem row) => _open is not null && !ReferenceEquals(_open, row);

    internal void Opened(MenuItem row)
    {
        // The previous open row is read before _open is replaced, so it can be folded after the
        // new row is recorded.
        var folding = _open;
        _open = row;

        // Another row that was waiting stops waiting: what is open now is this one.
        var stopped = _waiting;
        // A row opening itself does not cancel its own wait.
        if (stopped is not null && !ReferenceEquals(stopped, row))
        {
            _waiting = null;
            stopped.StopWaiting();
        }

        // The fold comes last, so that when FoldNow runs the open row is already the new one.
        if (folding is not null && !ReferenceEquals(folding, row))
        {
            folding.FoldNow();
        }
    }

    internal void Closed(MenuItem row)
    {
        // Only the current open row clears it; a late Closed from an already folded row leaves the
        // newer one alone.
        if (ReferenceEquals(_open, row))
        {
            _open = null;
        }
    }

    internal void Waits(MenuItem row)
    {
        var stopped = _waiting;
        _waiting = row;

        // Only one row waits at a time; a new waiter releases the one before it.
        if (stopped is not null && !ReferenceEquals(stopped, row))
        {
            stopped.StopWaiting();
        }
    }

    internal void StoppedWaiting(MenuItem row)
    {
        if (ReferenceEquals(_waiting, row))
        {
            _waiting = null;
        }
    }

    /// <summary>
    /// A submenu's own list was reached, which settles what any row had
    /// <see cref="Waits"/> on: only the row still waiting is released.
    /// </summary>
    internal void OpenListReached()
    {
        // The field is cleared before StopWaiting is called, so a StoppedWaiting coming back from
        // that call finds nothing left to clear.
        var stopped = _waiting;
        _waiting = null;

        stopped?.StopWaiting();
    }
}

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// One rule for a browser interop call that did not complete.
///
/// A call the browser refused is journaled; a call the browser could not answer (a dropped
/// connection, a call issued at the wrong time, a cancelled call) returns false silently. None of
/// these faults the caller.
/// </summary>
public sealed class InteropGuard
{
    private readonly LogSource _area;
    private readonly string _component;
    /// <summary>
    /// Once set, this stays set for the guard's lifetime, so later refusals from WiringAsync and
    /// CommandAsync log nothing.
    /// </summary>
    private bool _journaled;

    public InteropGuard(LogSource area, string component)
    {
        _area = area;
        _component = component;
    }

    /// <summary>
    /// The exceptions a dropped browser connection can produce: a disconnect, a call that cannot
    /// be issued at this time, and a cancelled call.
    /// </summary>
    public static bool IsUnanswered(Exception? failure) =>
        failure is Microsoft.JSInterop.JSDisconnectedException or InvalidOperationException
            or OperationCanceledException;

    /// <summary>
    /// Awaits a wiring call and names the consequence when the browser refuses it. Only the
    /// first refusal per guard is journaled.
    /// </summary>
    /// <returns>
    /// true when the call COMPLETED normally; false when it did not. The caller runs a success
    /// step only on true.
    /// </returns>
    public async Task<bool> WiringAsync(string call, string consequence, Func<Task> action)
    {
        try
        {
            // The JSException catch comes first. The IsUnanswered filter then covers disconnects,
            // calls issued at the wrong time and cancellations without logging them.
            await action();
            return true;
        }
        catch (Microsoft.JSInterop.JSException failure)
        {
            if (ClaimTheLine())
            {
                AppLog.For(_area, _component).Warning(
                    failure,
                    "The browser did not answer '{Call}'; {Consequence}.",
                    call, consequence);
            }
            return false;
        }
        catch (Exception failure) when (IsUnanswered(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// A GESTURE (a user activation) whose browser work did not arrive. Every refusal is
    /// journaled at Warning.
    /// </summary>
    public async Task<bool> PressAsync(string call, string consequence, Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Microsoft.JSInterop.JSException failure)
        {
            // Gestures skip ClaimTheLine, so every refusal is logged, and logging here does not
            // use up the single line for wiring or commands.
            AppLog.For(_area, _component).Warning(
                failure,
                "The browser did not answer '{Call}'; {Consequence}.",
                call, consequence);
            return false;
        }
        catch (Exception failure) when (IsUnanswered(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// A command whose refusal is reported to the operator through <paramref name="feed"/> as
    /// an error, besides being journaled once per guard.
    /// </summary>
    public async Task<bool> CommandAsync(
        IActionFeed feed,
        string call,
        string refusal,
        Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Microsoft.JSInterop.JSException failure)
        {
            if (ClaimTheLine())
            {
                AppLog.For(_area, _component).Warning(
                    failure,
                    "The browser did not answer '{Call}'. {Consequence}",
                    call, refusal);
            }

            // The operator is told of every refusal, even when the journal line has already been
            // used.
            feed.Report(refusal, isError: true);
            return false;
        }
        catch (Exception failure) when (IsUnanswered(failure))
        {
            // An unanswered browser gives the operator no message, unlike a refusal.
            return false;
        }
    }

    /// <summary>
    /// Optional work that may be refused: silent on failure, with the outcome returned to the
    /// caller.
    /// </summary>
    public static async Task<bool> OptionalAsync(Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // Silence is this method's contract; the caller reads the result.
            return false;
        }
        catch (Exception failure) when (IsUnanswered(failure))
        {
            return false;
        }
    }

    // True only the first time, so a guard journals at most one refusal.
    private bool ClaimTheLine()
    {
        // The guard holds no lock, so this check-then-set assumes calls on one guard are not
        // concurrent.
        if (_journaled) return false;
        _journaled = true;
        return true;
    }
}

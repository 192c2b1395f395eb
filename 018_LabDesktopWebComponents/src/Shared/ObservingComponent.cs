using Lab.Desktop.Application.Presentation;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared;

/// <summary>
/// A component that re-renders when an observable state changes, and releases the
/// subscription when it is disposed.
///
/// The re-render may be raised from any thread, so it is marshalled onto the
/// component's dispatcher through <c>InvokeAsync</c>.
/// </summary>
public abstract class ObservingComponent : ComponentBase, IDisposable
{
    private readonly List<Action> _unsubscribers = [];

    /// <summary>
    /// Re-renders when <paramref name="state"/> changes, until the component is disposed.
    /// </summary>
    protected void Observe(ObservableState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The handler is captured once, so the unsubscriber removes the same delegate that was
        // added.
        void Handler() => InvokeAsync(StateHasChanged);

        state.Changed += Handler;

        // Each Observe call adds its own entry. Observing one state twice subscribes twice and
        // re-renders twice per change.
        _unsubscribers.Add(() => state.Changed -= Handler);
    }

    /// <summary>
    /// Re-renders when a state that is not an <see cref="ObservableState"/> raises its
    /// own change event, subscribed and unsubscribed through the given actions.
    /// </summary>
    protected void Observe(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
    {
        ArgumentNullException.ThrowIfNull(subscribe);
        ArgumentNullException.ThrowIfNull(unsubscribe);

        void Handler(object? _, EventArgs __) => InvokeAsync(StateHasChanged);

        subscribe(Handler);

        _unsubscribers.Add(() => unsubscribe(Handler));
    }

    /// <summary>
    /// Unsubscribes in the order of subscription. Clearing the list afterwards makes a second
    /// Dispose do nothing.
    /// </summary>
    public virtual void Dispose()
    {
        foreach (var unsubscribe in _unsubscribers)
        {
            unsubscribe();
        }

        _unsubscribers.Clear();

        GC.SuppressFinalize(this);
    }
}

using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Shell;

public sealed class ShellNavigator : IShellNavigator
{
    public event EventHandler<ShellNavigationRequest>? NavigationRequested;

    /// <summary>The screen declared about the navigation the caller is inside, if any —
    /// a LOGICAL scope, which is why this is not a plain field: a navigation's caller holds the
    /// scope across its awaits, and anything else running meanwhile must NOT read it.</summary>
    private readonly AsyncLocal<object?> _asking = new();

    /// <summary>
    /// The scope is read at call time, so the request carries the screen that was asking at the
    /// moment of the call, even if handlers run later.
    /// </summary>
    public void Navigate(string route) =>
        NavigationRequested?.Invoke(this, new ShellNavigationRequest(route, _asking.Value));

    /// <summary>
    /// Scopes must be disposed in reverse order of creation; disposing out of order restores a
    /// stale screen.
    /// </summary>
    public IDisposable AskingFor(object screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // The outer screen is kept so nested scopes unwind back to it.
        var previous = _asking.Value;
        _asking.Value = screen;
        return new Scope(this, previous);
    }

    private sealed class Scope(ShellNavigator navigator, object? previous) : IDisposable
    {
        private readonly ShellNavigator _navigator = navigator;
        private readonly object? _previous = previous;

        /// <summary>
        /// This restores the value only within the current async flow; changes made in awaited
        /// callees do not flow back to the caller.
        /// </summary>
        public void Dispose() => _navigator._asking.Value = _previous;
    }
}

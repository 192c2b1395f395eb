using System.Collections.Generic;

namespace Lab.Desktop.Application.Shell;

/// <summary>Runs an action on the UI thread of the host that shows this client.</summary>
public interface IUiDispatcher
{
    /// <summary>Queues the action to run on the UI thread.</summary>
    void Post(Action action);
}

/// <summary>Asks the shell to show a route, remembering which screen asked.</summary>
public interface IShellNavigator
{
    /// <summary>Raised for every route asked for.</summary>
    event EventHandler<ShellNavigationRequest>? NavigationRequested;

    /// <summary>Asks the shell to show the route.</summary>
    void Navigate(string route);

    /// <summary>Marks the screen as the one asking, for the navigations made until the scope is disposed.</summary>
    IDisposable AskingFor(object screen);
}

/// <summary>Opens a file the station generated (a report, an export) with the program the system chooses for it.</summary>
public interface IGeneratedFileOpener
{
    /// <summary>Opens the file; false when it could not be opened.</summary>
    Task<bool> OpenAsync(string filePath, CancellationToken cancellationToken = default);
}

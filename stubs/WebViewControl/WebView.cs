// Stand-in for WebViewControl: the WebView control the launcher places in its windows.
// There is no browser engine behind it: the browser never initializes (WebViewInitialized is never raised, no
// JavaScript context is ever created, no page is navigated to), scripts have nowhere to run, and the control
// shows in plain text which address it was asked to load, so the page can be opened in a browser instead.
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WebViewControl;

public class WebView : Decorator, IDisposable
{
    private readonly TextBlock _notice;
    private readonly Dictionary<string, object> _javascriptObjects = new(StringComparer.Ordinal);
    private bool _disposed;

    public WebView()
    {
        _notice = new TextBlock
        {
            Text = "This build has no browser engine, so the page cannot be shown here.",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(24),
        };
        Child = _notice;
    }

    /// <summary>The engine settings of the process, set before the first browser starts.</summary>
    public static GlobalSettings Settings { get; } = new();

#pragma warning disable CS0067 // never raised: without an engine no browser starts, no page loads and no script runs
    /// <summary>Raised once the browser has started.</summary>
    public event Action? WebViewInitialized;

    /// <summary>Raised when a frame has navigated to an address.</summary>
    public event Action<string, string>? Navigated;

    /// <summary>Raised when a frame's JavaScript context has been created.</summary>
    public event Action<string>? JavascriptContextCreated;

    /// <summary>Raised for a failure in the browser that no call awaited.</summary>
    public event Action<UnhandledAsyncExceptionEventArgs>? UnhandledAsyncException;
#pragma warning restore CS0067

    /// <summary>Whether the browser has started; never, without an engine.</summary>
    public bool IsBrowserInitialized => false;

    /// <summary>The page zoom, as a factor (1 is 100 %).</summary>
    public double ZoomPercentage { get; set; } = 1.0;

    /// <summary>Loads the address in the frame (the main frame when null): here, shows which address it was.</summary>
    public void LoadUrl(string address, string? frameName = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _notice.Text = address.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? "This build has no browser engine, so the page cannot be shown here."
            : "This build has no browser engine, so the page cannot be shown here. Open " + address + " in a browser.";
    }

    /// <summary>Runs the script in the frame's JavaScript context, once there is one; without an engine there never is.</summary>
    public void ExecuteScript(string script, string? frameName = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>Evaluates the script and answers its result; fails with a <see cref="JavascriptException"/> as there is no JavaScript context.</summary>
    public Task<T> EvaluateScript<T>(string script, string? frameName = null, TimeSpan? timeout = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.FromException<T>(new JavascriptException("There is no JavaScript context to evaluate the script in: this build has no browser engine."));
    }

    /// <summary>Makes the object reachable from the page's scripts under the name.</summary>
    public void RegisterJavascriptObject(string name, object objectToBind, Func<Func<object>, object>? interceptCall = null, bool executeCallsInUI = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _javascriptObjects[name] = objectToBind;
    }

    public void Dispose()
    {
        _disposed = true;
        _javascriptObjects.Clear();
    }

    /// <summary>A script that threw, or could not run.</summary>
    public class JavascriptException(string message) : Exception(message);
}

/// <summary>What an unhandled browser failure was and in which frame.</summary>
public class UnhandledAsyncExceptionEventArgs(Exception exception, string frameName)
{
    public Exception Exception { get; private set; } = exception;

    public string FrameName { get; private set; } = frameName;
}

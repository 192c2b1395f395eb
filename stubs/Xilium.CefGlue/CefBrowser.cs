// Stand-in for Xilium.CefGlue: the browser, its host and the DevTools bridge the launcher calls.
// No Chromium engine stands behind it, so no browser is ever created: these types are only reached through a
// browser, and every DevTools call is refused as CEF refuses one that finds no agent.
namespace Xilium.CefGlue;

public sealed class CefBrowser : IDisposable
{
    private readonly CefBrowserHost _host = new();

    internal CefBrowser()
    {
    }

    public CefBrowserHost GetHost() => _host;

    public void Dispose() => _host.Dispose();
}

public sealed class CefBrowserHost : IDisposable
{
    private readonly List<CefDevToolsMessageObserver> _observers = [];

    internal CefBrowserHost()
    {
    }

    /// <summary>Adds an observer of DevTools messages; disposing the registration removes it.</summary>
    public CefRegistration AddDevToolsMessageObserver(CefDevToolsMessageObserver observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_observers)
        {
            _observers.Add(observer);
        }

        return new CefRegistration(() =>
        {
            lock (_observers)
            {
                _observers.Remove(observer);
            }
        });
    }

    /// <summary>Queues a DevTools method; answers the message id, or 0 when it could not be queued.</summary>
    public int ExecuteDevToolsMethod(int messageId, string method, CefDictionaryValue parameters)
    {
        // There is no DevTools agent without an engine, so nothing is queued.
        return 0;
    }

    public void Dispose()
    {
        lock (_observers)
        {
            _observers.Clear();
        }
    }
}

public sealed class CefRegistration : IDisposable
{
    private Action? _release;

    internal CefRegistration(Action release) => _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

public sealed class CefFrame : IDisposable
{
    internal CefFrame()
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>Receives DevTools messages, method results and events of a browser.</summary>
public abstract class CefDevToolsMessageObserver
{
    protected abstract bool OnDevToolsMessage(CefBrowser browser, IntPtr message, int messageSize);

    protected abstract void OnDevToolsMethodResult(CefBrowser browser, int messageId, bool success, IntPtr result, int resultSize);

    protected abstract void OnDevToolsEvent(CefBrowser browser, string method, IntPtr parameters, int parametersSize);

    protected abstract void OnDevToolsAgentAttached(CefBrowser browser);

    protected abstract void OnDevToolsAgentDetached(CefBrowser browser);
}

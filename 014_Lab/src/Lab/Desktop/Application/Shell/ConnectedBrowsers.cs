using System.Security.Cryptography;

namespace Lab.Desktop.Application.Shell;

/// <summary>What the station can ask of a browser on its roster: show an identify code, or go to
/// another address.</summary>
public interface IConnectedBrowserScreen
{
    /// <summary>Shows the identify code for the given time.</summary>
    Task ShowCodeAsync(string code, TimeSpan duration);

    /// <summary>Takes the browser to the address.</summary>
    Task OpenAsync(string address);
}

/// <summary>One browser connected to the station from another machine, as the roster holds it.</summary>
public sealed class ConnectedBrowser
{
    internal ConnectedBrowser(string address, BrowserIdentity browser, IConnectedBrowserScreen screen, DateTimeOffset since)
    {
        Address = address;
        Browser = browser;
        Screen = screen;
        Since = since;
    }

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>The address the browser connects from.</summary>
    public string Address { get; }

    public BrowserIdentity Browser { get; }

    /// <summary>When the browser joined.</summary>
    public DateTimeOffset Since { get; }

    /// <summary>The route the browser shows.</summary>
    public string Page { get; internal set; } = "/";

    /// <summary>Whether the browser still stands at sign-in.</summary>
    public bool AtSignIn { get; internal set; } = true;

    /// <summary>Who holds the browser, null where nobody signed in.</summary>
    public string? UserName { get; internal set; }

    /// <summary>The configured device the browser is, null for a browser that is no device.</summary>
    public Guid? DeviceId { get; internal set; }

    /// <summary>The identify code the browser shows right now.</summary>
    public string? IdentifyCode { get; internal set; }

    internal IConnectedBrowserScreen Screen { get; }
}

/// <summary>
/// The roster of browsers connected to the station from other machines: each joins when its
/// circuit is live, reports where it is and who holds it, and leaves when the connection drops.
/// The station can make one show a code (to tell which it is) or send it to an address.
/// </summary>
public sealed class ConnectedBrowsers
{
    /// <summary>How long an identify code stays on the browser's screen.</summary>
    public static readonly TimeSpan IdentifyDuration = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly List<ConnectedBrowser> _browsers = [];

    /// <summary>Raised whenever a browser joins, leaves, moves or shows a code.</summary>
    public event EventHandler? Changed;

    /// <summary>The browsers connected now, in the order they joined.</summary>
    public IReadOnlyList<ConnectedBrowser> Browsers
    {
        get { lock (_gate) return [.. _browsers]; }
    }

    public ConnectedBrowser Join(string address, BrowserIdentity browser, IConnectedBrowserScreen screen)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(screen);
        var entry = new ConnectedBrowser(address, browser, screen, DateTimeOffset.Now);
        lock (_gate) _browsers.Add(entry);
        OnChanged();
        return entry;
    }

    public void Leave(ConnectedBrowser entry)
    {
        bool removed;
        lock (_gate) removed = _browsers.Remove(entry);
        if (removed) OnChanged();
    }

    /// <summary>Records where the browser is, whether it stands at sign-in, who holds it and which
    /// device it is.</summary>
    public void Update(ConnectedBrowser entry, string page, bool atSignIn, string? userName, Guid? deviceId)
    {
        lock (_gate)
        {
            if (!_browsers.Contains(entry)) return;
            entry.Page = page;
            entry.AtSignIn = atSignIn;
            entry.UserName = userName;
            entry.DeviceId = deviceId;
        }
        OnChanged();
    }

    /// <summary>The browsers that are the given device.</summary>
    public IReadOnlyList<ConnectedBrowser> OfDevice(Guid deviceId)
    {
        lock (_gate) return [.. _browsers.Where(browser => browser.DeviceId == deviceId)];
    }

    /// <summary>Makes the browser show a fresh code for <see cref="IdentifyDuration"/>; the code,
    /// or null where the browser is no longer connected.</summary>
    public async Task<string?> IdentifyAsync(Guid id)
    {
        var entry = Find(id);
        if (entry is null) return null;

        var code = RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        lock (_gate) entry.IdentifyCode = code;
        OnChanged();

        // The screen holds the code for its duration; the roster drops it when the screen does.
        Task showing;
        try
        {
            showing = entry.Screen.ShowCodeAsync(code, IdentifyDuration);
        }
        catch (Exception)
        {
            ClearCode(entry, code);
            return null;
        }

        _ = showing.ContinueWith(_ => ClearCode(entry, code), TaskScheduler.Default);
        await Task.Yield();
        return showing.IsFaulted ? null : code;
    }

    /// <summary>Sends the browser to the address; false where it is no longer connected.</summary>
    public async Task<bool> OpenAsync(Guid id, string address)
    {
        var entry = Find(id);
        if (entry is null) return false;
        try
        {
            await entry.Screen.OpenAsync(address).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The circuit went away between the lookup and the call.
            Leave(entry);
            return false;
        }
    }

    private ConnectedBrowser? Find(Guid id)
    {
        lock (_gate) return _browsers.FirstOrDefault(browser => browser.Id == id);
    }

    private void ClearCode(ConnectedBrowser entry, string code)
    {
        lock (_gate)
        {
            if (entry.IdentifyCode != code) return;
            entry.IdentifyCode = null;
        }
        OnChanged();
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

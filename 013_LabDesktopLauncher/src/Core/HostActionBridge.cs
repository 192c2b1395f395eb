using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.Localization;
using WebViewControl;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Launcher.Resources;
using Serilog;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
///     The native host's side of the contract the launcher's console pages
///     speak: the page posts an action, the host acts on it and reports the
///     outcome back to the page.
/// </summary>
internal sealed class HostActionBridge
{
    private readonly Window _window;
    private readonly EmbeddedWebHost _webHost;
    private readonly IShellZoomControl _zoom;
    private readonly WebSurfaceHeartbeat _heartbeat;
    private readonly Func<string> _osTheme;
    private readonly IAppPaths _paths;
    private readonly IStringLocalizer<ShellStrings> _text;

    /// <summary>
    ///     The detached Events window, or <c>null</c> while none is open.
    ///     Reused on a second request so at most one is up at a time.
    /// </summary>
    private Window? _eventsWindow;

    /// <summary>
    ///     The WebView inside the detached Events window. Receives theme
    ///     changes and is disposed together with that window.
    /// </summary>
    private WebView? _eventsWeb;

    /// <summary>
    ///     The action a page posts to report the surface route it moved to.
    /// </summary>
    internal const string RouteActionType = "surface-route";

    /// <summary>The Windows shell that reveals a folder of the installation.</summary>
    private const string WindowsFileManager = "explorer.exe";

    public HostActionBridge(
        Window window,
        EmbeddedWebHost webHost,
        IShellZoomControl zoom,
        WebSurfaceHeartbeat heartbeat,
        Func<string> osTheme,
        IAppPaths paths,
        IStringLocalizer<ShellStrings> text)
    {
        _window = window;
        _webHost = webHost;
        _zoom = zoom;
        _heartbeat = heartbeat;
        _osTheme = osTheme;
        _paths = paths;
        _text = text;
    }

    /// <summary>
    ///     Reports the surface route the page moved to ("dashboard", "events",
    ///     ...), fed by the <see cref="RouteActionType" /> action.
    /// </summary>
    public Action<string>? RouteReported { get; init; }

    /// <summary>
    ///     Reports a host action's outcome (the message and whether it is an error) to the web page.
    ///     Null when nothing listens.
    /// </summary>
    public Action<string, bool>? Report { get; init; }

    /// <summary>
    ///     Carries the web page's theme to the detached Events window, which is not the WebView that
    ///     adopted the change. A window that is already gone or mid-teardown drops the script.
    /// </summary>
    public void PushThemeToDetachedWindows(string script)
    {
        try
        {
            // _eventsWeb is null while no Events window is open, so the call is skipped.
            _eventsWeb?.ExecuteScript(script);
        }
        catch
        {
            // This window may be closing while the theme switch was in
            // flight; a dropped theme push is harmless.
        }
    }

    /// <summary>
    ///     Handles a message the page posted to the host bridge object. Unknown
    ///     action types are recorded and ignored, never thrown.
    /// </summary>
    public void PostHost(string type, string payload)
    {
        // Heartbeats and route reports are handled before the log line below, so these frequent
        // messages never reach the log.
        if (type == "surface-heartbeat")
        {
            _heartbeat.Record(payload);
            return;
        }

        if (type == RouteActionType)
        {
            RouteReported?.Invoke(payload);
            return;
        }

        // Every action below is logged once by type. The payload is not logged.
        AppLog.For().Information("Host action: {Type}", type);
        switch (type)
        {
            case "open-url":
                OpenWebAddress(payload);
                return;

            case "open-folder":
                OpenFolder(payload);
                return;

            case "install-mcp-bundle":
                InstallMcpBundle();
                return;

            case "save-mcp-bundle":
                // The save picker is shown on the UI thread. The returned task is not awaited, so
                // SaveMcpBundleAsync catches its own failures and reports them to the page.
                Dispatcher.UIThread.Post(() => SaveMcpBundleAsync());
                return;

            case "open-events-window":
                // The Events window and its WebView are created on the UI thread.
                Dispatcher.UIThread.Post(OpenEventsWindow);
                return;

            case "zoom-reset":
                _zoom.ResetZoom();
                return;

            case "zoom-sync":
                _zoom.SyncZoomToWeb();
                return;

            case "zoom-dpr":
                // The page's device-pixel ratio
                if (double.TryParse(payload, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var dpr))
                {
                    _zoom.ReportDevicePixelRatio(dpr);
                }

                return;

            case "update-restart":
                // Applies the staged update and relaunches the application.
                Dispatcher.UIThread.Post(() =>
                    ((App)Avalonia.Application.Current!)?.RequestUpdateRestartAsync());
                return;

            default:
                AppLog.For().Warning("Unknown host action '{Type}'.", type);
                return;
        }
    }

    /// <summary>Opens the bundled MCP bundle with the file type association the operating system holds.</summary>
    private void InstallMcpBundle()
    {
        var bundle = McpBundlePath;
        if (!File.Exists(bundle))
        {
            AppLog.For().Warning("MCP bundle not found at {Path}.", bundle);
            // The bool argument marks the message as an error.
            Report?.Invoke(_text["Bundle_NotInstalled"], true);
            return;
        }

        // OpenInstalledFile checks the path against the installation roots again. The bundle lives
        // in the program folder, so it passes.
        if (this.OpenInstalledFile(bundle))
        {
            Report?.Invoke(_text["Bundle_ClaudeIsOpeningIt"], false);
        }
        else
        {
            // Nothing opened the bundle; the page is told so.
            Report?.Invoke(_text["Bundle_NothingOpensIt"], true);
        }
    }

    /// <summary>Opens a web address in the user's default browser, or refuses anything that is not an http(s) address.</summary>
    private void OpenWebAddress(string target)
    {
        // Only http and https addresses pass this check.
        if (!Application.Shell.NativeOpenTarget.IsAllowed(target))
        {
            // Anything else is never handed to the shell (an ftp: or custom-protocol URL can
            // launch arbitrary handlers).
            AppLog.For().Warning("Refused an open-url request: only http and https addresses are opened.");
            Report?.Invoke(_text["Open_AddressRefused"], true);
            return;
        }

        try
        {
            // UseShellExecute must be true for a URL to reach the default browser. Without the
            // shell, .NET would try to run the address as an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.For().Error(ex, "Host shell-open failed for a web address.");
            Report?.Invoke(_text["Open_Failed"], true);
        }
    }

    /// <summary>Opens a folder of this installation in the file manager.</summary>
    private void OpenFolder(string target)
    {
        var folder = ResolvedInstallationFolder(target);
        if (folder == null)
        {
            AppLog.For()
                .Warning("Refused to open '{Target}' as a folder: only an existing folder of this installation is opened.",
                    target);
            Report?.Invoke(_text["Open_FolderRefused"], true);
            return;
        }

        try
        {
            // Arguments travel as an array rather than a command line, so an installation
            // path with odd characters is never reinterpreted by a shell.
            Process.Start(new ProcessStartInfo(WindowsFileManager)
            {
                UseShellExecute = false,
                ArgumentList = { folder }
            });
        }
        catch (Exception ex)
        {
            AppLog.For().Error(ex, "Host folder open failed for {Folder}.", folder);
            Report?.Invoke(_text["Open_Failed"], true);
        }
    }

    /// <summary>Opens a file of this installation with the file type association the operating system holds; returns whether the open was started.</summary>
    private bool OpenInstalledFile(string path)
    {
        // Even an internal caller cannot open a path outside the installation roots.
        if (!this.IsOpenable(path))
        {
            AppLog.For().Warning("Refused to open '{Target}': only a file of this installation is opened.", path);
            return false;
        }

        try
        {
            // The shell picks the application registered for the file's extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.For().Error(ex, "Host shell-open failed for {Target}.", path);
            return false;
        }
    }

    /// <summary>
    ///     The full normalized path of the target folder, or <c>null</c> when it must be refused. Only a fully
    ///     qualified path beneath the program folder or one of this installation's data folders is accepted, and it
    ///     must be an existing folder.
    /// </summary>
    private string? ResolvedInstallationFolder(string target)
    {
        // An empty or relative target is refused before any path resolution. Otherwise it would
        // resolve against the process's current directory rather than the installation.
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target) || !this.IsOpenable(target))
        {
            return null;
        }

        try
        {
            // Trimming the trailing separator makes "C:\x\" and "C:\x" the same path.
            // Directory.Exists also refuses a file or a folder that does not exist.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            return Directory.Exists(normalized) ? normalized : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Whether a path belongs to this installation: names a file or folder beneath the program folder or one of this installation's data folders.</summary>
    private bool IsOpenable(string target)
    {
        // Three roots are accepted: the program folder, the per-user data root and the
        // machine-wide data root.
        return Application.Shell.NativeOpenTarget.IsAllowed(target,
        [
            AppContext.BaseDirectory, this._paths.DataRoot, this._paths.MachineDataRoot
        ]);
    }

    /// <summary>
    ///     Copies the installation's bundled MCP bundle to a save location the operator
    ///     picks. The bundle ships beside the host; when it is missing, the page is told so.
    /// </summary>
    private async Task SaveMcpBundleAsync()
    {
        try
        {
            var bundle = McpBundlePath;
            // The bundle is checked before the picker opens, so the operator is not asked for a
            // location when there is nothing to save.
            if (!File.Exists(bundle))
            {
                AppLog.For().Warning("MCP bundle not found at {Path}.", bundle);
                Report?.Invoke(_text["Bundle_NotInstalled"], true);
                return;
            }

            var file = await this._window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = _text["Bundle_SaveTitle"],
                SuggestedFileName = "fentatia-lab.mcpb",
                DefaultExtension = "mcpb",
                FileTypeChoices = [new FilePickerFileType(_text["Bundle_FileType"]) { Patterns = ["*.mcpb"] }]
            });
            // Null means the operator cancelled the picker. Nothing is reported in that case.
            if (file is null)
            {
                return;
            }

            // await using disposes in reverse order, so dest is flushed and closed before source.
            // Both are closed before the success message below is sent.
            await using var source = File.OpenRead(bundle);
            await using var dest = await file.OpenWriteAsync();
            await source.CopyToAsync(dest);
            // The saved name comes from the picked storage file, not from the suggested name.
            Report?.Invoke(_text["Bundle_Saved", file.Name], false);
        }
        catch (Exception ex)
        {
            AppLog.For().Error(ex, "Saving the MCP bundle failed.");
            // The exception message is passed into the localized text shown on the page.
            Report?.Invoke(_text["Bundle_NotSaved", ex.Message], true);
        }
    }

    /// <summary>
    ///     Opens the detached Events window: a second WebView onto the same
    ///     operator console page, showing its events route. A second request
    ///     while the window is open brings it to the front.
    /// </summary>
    private void OpenEventsWindow()
    {
        // At most one Events window exists. A repeat request only brings it to the front.
        if (this._eventsWindow is not null)
        {
            this._eventsWindow.Activate();
            return;
        }

        WebView? web = null;
        try
        {
            // Without a running web host there is no page to show, so nothing opens and the page
            // gets no report.
            if (!this._webHost.IsRunning)
            {
                return;
            }

            web = new WebView();
            // This is set before the window exists, so a theme push during creation already
            // reaches the new WebView.
            this._eventsWeb = web;
            var window = new Window
            {
                Title = this._text["Events_WindowTitle"],
                Width = 1100,
                Height = 720,
                MinWidth = 600,
                MinHeight = 400,
                Icon = this._window.Icon,
                Content = web
            };
            // The caption bar follows the operating-system theme from the first frame.
            WindowsCaptionColor.Follow(window);
            // Closing resets both fields, so the next request builds a fresh window instead of
            // activating a closed one.
            window.Closed += (_, _) =>
            {
                // The WebView captured here is the one this window owns, and it is disposed with
                // it.
                web.Dispose();
                this._eventsWeb = null;
                this._eventsWindow = null;
            };
            this._eventsWindow = window;
            window.Show();
            // The page loads only after Show, and it carries the current OS theme so its first
            // paint matches the host.
            web.LoadUrl(ShellNavigation.Url(this._webHost, "events", this._osTheme()));
        }
        catch (Exception ex)
        {
            AppLog.For().Error(ex, "Opening the detached Events window failed.");
            // Clearing the field lets a later request try again instead of activating a window
            // that never opened.
            this._eventsWindow = null;
        }
    }

    /// <summary>The MCP bundle an installation ships beside the host.</summary>
    private static string McpBundlePath => Path.Combine(AppContext.BaseDirectory, "fentatia-lab.mcpb");
}

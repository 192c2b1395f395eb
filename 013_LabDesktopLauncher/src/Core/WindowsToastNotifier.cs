using System.Diagnostics;
using System.Security;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The station's alerts as Windows toast notifications, for when the window is hidden or minimized. The toast is
/// raised through Windows PowerShell's access to the notification manager under the installed app's id; a system
/// without it refuses at construction, and the alerts then stay in the window.
/// </summary>
internal sealed class WindowsToastNotifier
{
    private readonly string _appId;

    public WindowsToastNotifier(string appId)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            throw new PlatformNotSupportedException("Toast notifications need Windows 10 or later.");
        }

        _appId = appId;
    }

    /// <summary>Raised when the operator clicks a toast.</summary>
    public event EventHandler? Activated;

    public void Show(string title, string message)
    {
        string xml =
            "<toast><visual><binding template='ToastGeneric'>" +
            $"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(message)}</text>" +
            "</binding></visual></toast>";
        string script =
            "[Windows.UI.Notifications.ToastNotificationManager,Windows.UI.Notifications,ContentType=WindowsRuntime]>$null;" +
            "[Windows.Data.Xml.Dom.XmlDocument,Windows.Data.Xml.Dom.XmlDocument,ContentType=WindowsRuntime]>$null;" +
            "$d=New-Object Windows.Data.Xml.Dom.XmlDocument;" +
            $"$d.LoadXml('{xml.Replace("'", "''")}');" +
            $"[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{_appId.Replace("'", "''")}').Show([Windows.UI.Notifications.ToastNotification]::new($d))";
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-Command");
        start.ArgumentList.Add(script);
        using var process = Process.Start(start);
    }
}

using Avalonia;

namespace Lab.Desktop.Launcher;

/// <summary>Starts the Avalonia program: <see cref="App"/> on the classic desktop lifetime, with the command line passed on (e.g. <c>--tray</c>).</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

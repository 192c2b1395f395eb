// Stand-in for WebViewControl: the process-wide engine settings. They are kept as given; no engine reads them.
namespace WebViewControl;

public class GlobalSettings
{
    private readonly Dictionary<string, string> _commandLineSwitches = new(StringComparer.Ordinal);

    public bool OsrEnabled { get; set; }

    public bool EnableErrorLogOnly { get; set; }

    public string? LogFile { get; set; }

    public System.Drawing.Color BackgroundColor { get; set; } = System.Drawing.Color.White;

    /// <summary>A switch passed to the engine's command line at start.</summary>
    public void AddCommandLineSwitch(string key, string value) => _commandLineSwitches[key] = value;
}

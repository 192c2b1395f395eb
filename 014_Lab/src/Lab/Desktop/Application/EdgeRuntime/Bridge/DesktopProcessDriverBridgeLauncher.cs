using System.Diagnostics;
using System.Text;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// Starts a bridged driver's helper: the driver bridge executable in the program's
/// <c>bridge-&lt;architecture&gt;</c> folder, told the station's pipe, the driver's scheme, the
/// driver's folder and the program folder whose core it runs.
/// </summary>
internal sealed class DesktopProcessDriverBridgeLauncher : IDriverBridgeLauncher
{
    private readonly BridgedDriverManifest _manifest;
    private readonly string _programFolder;

    public DesktopProcessDriverBridgeLauncher(BridgedDriverManifest manifest, string? programFolder = null)
    {
        _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _programFolder = Path.GetFullPath(programFolder ?? AppContext.BaseDirectory);
    }

    /// <summary>
    /// The helper's path: the executable as the platform names it (<c>.exe</c> on Windows, no
    /// extension elsewhere) in the folder of the manifest's architecture.
    /// </summary>
    public string HelperPath => Path.Combine(
        _programFolder,
        BridgedDriverManifest.HelperFolderName(_manifest.Architecture),
        OperatingSystem.IsWindows()
            ? BridgedDriverManifest.HelperExecutable
            : Path.GetFileNameWithoutExtension(BridgedDriverManifest.HelperExecutable));

    public IDriverBridgeProcess Start(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        var helper = HelperPath;
        if (!File.Exists(helper))
        {
            throw new FileNotFoundException($"The driver bridge is not at {helper}.", helper);
        }

        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(_manifest.AssemblyPath) ?? _programFolder,
        };
        start.ArgumentList.Add("--pipe");
        start.ArgumentList.Add(pipeName);
        start.ArgumentList.Add("--scheme");
        start.ArgumentList.Add(_manifest.Scheme);
        start.ArgumentList.Add("--drivers");
        start.ArgumentList.Add(Path.GetDirectoryName(_manifest.AssemblyPath) ?? _programFolder);
        start.ArgumentList.Add("--program");
        start.ArgumentList.Add(_programFolder);
        return DesktopProcessDriverBridgeProcess.Start(start);
    }
}

/// <summary>A started helper process: its id, its exit, and what it wrote to its error output.</summary>
internal sealed class DesktopProcessDriverBridgeProcess : IDriverBridgeProcess
{
    // Enough of the error output to say why a helper failed, without holding a runaway log.
    private const int ErrorOutputLimit = 16 * 1024;

    private readonly Process _process;
    private readonly StringBuilder _errors = new();
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private DesktopProcessDriverBridgeProcess(Process process)
    {
        _process = process;
    }

    public static DesktopProcessDriverBridgeProcess Start(ProcessStartInfo start)
    {
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        var started = new DesktopProcessDriverBridgeProcess(process);
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is null)
                return;
            lock (started._errors)
            {
                if (started._errors.Length < ErrorOutputLimit)
                    started._errors.AppendLine(line.Data);
            }
        };
        process.Exited += (_, _) => started.NoteExit();
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException($"The driver bridge {start.FileName} did not start.");
        }

        process.BeginErrorReadLine();
        // A process that ended before the handler was attached is caught here.
        if (process.HasExited)
            started.NoteExit();
        return started;
    }

    public int Id => _process.Id;

    public Task<int> Exited => _exited.Task;

    public string ErrorOutput
    {
        get
        {
            lock (_errors)
                return _errors.ToString().TrimEnd();
        }
    }

    public void Kill()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It has already exited.
        }
    }

    public void Dispose() => _process.Dispose();

    private void NoteExit()
    {
        try
        {
            // Waiting once more lets the error output finish arriving before the exit is reported.
            _process.WaitForExit();
            _exited.TrySetResult(_process.ExitCode);
        }
        catch (InvalidOperationException)
        {
            _exited.TrySetResult(-1);
        }
    }
}

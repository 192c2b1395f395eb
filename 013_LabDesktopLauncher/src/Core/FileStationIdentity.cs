using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The station's id kept in a file of its data root: made once, on the first start over the root, and read back on
/// every later one. The station's name is the computer's.
/// </summary>
internal sealed class FileStationIdentity : IStationIdentity
{
    internal const string FileName = "station-id";

    public FileStationIdentity(IAppPaths paths)
    {
        string path = Path.Combine(paths.DataRoot, FileName);
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out Guid kept))
        {
            StationId = kept;
        }
        else
        {
            StationId = Guid.NewGuid();
            Directory.CreateDirectory(paths.DataRoot);
            File.WriteAllText(path, StationId.ToString("D"));
        }
    }

    public Guid StationId { get; }

    public string StationName => Environment.MachineName;
}

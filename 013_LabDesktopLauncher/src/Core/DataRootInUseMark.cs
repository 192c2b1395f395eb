namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// A mark held in the data root for as long as a station runs over it: a file opened with no sharing, so a second
/// copy over the same root cannot take it even where the named single-instance gate did not stop it. The operating
/// system releases it when the process ends, however it ends.
/// </summary>
internal sealed class DataRootInUseMark : IDisposable
{
    internal const string FileName = "in-use.lock";

    private readonly FileStream _mark;

    private DataRootInUseMark(FileStream mark) => _mark = mark;

    /// <summary>Takes the mark; null when another process holds it.</summary>
    public static DataRootInUseMark? TryTake(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        try
        {
            var mark = new FileStream(
                Path.Combine(dataRoot, FileName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
            return new DataRootInUseMark(mark);
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose() => _mark.Dispose();
}

namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How one tag picks its row out of a delimited file: the last one, the one at a line number, or the first whose key column reads as a value.</summary>
public enum FileRowSelector
{
    /// <summary>
    /// Last is the default, so a tag with no selector reads the file's last row.
    /// </summary>
    Last,
    Number,
    Matching
}

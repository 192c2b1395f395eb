namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// How a label template file's bytes decode to text.
/// </summary>
public enum LabelTemplateEncoding
{
    /// <summary>
    /// A template must decode with the chosen encoding and encode back unchanged.
    /// </summary>
    Utf8,
    Latin1,
    Ascii,
}

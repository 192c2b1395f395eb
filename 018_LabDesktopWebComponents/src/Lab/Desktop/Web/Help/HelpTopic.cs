namespace Lab.Desktop.Web.Help;

/// <summary>A help article and the fragment inside it.</summary>
/// <param name="Slug">
/// The name of the article without its extension as it resolves to
/// <c>/help/&lt;version&gt;/&lt;culture&gt;/&lt;slug&gt;.html</c>.
/// </param>
/// <param name="Anchor">
/// The fragment inside the article — <c>backup.html#backup-of-your-data</c> names the
/// anchor <c>backup-of-your-data</c>. Empty when the reader
/// asked for the article as a whole.
/// </param>
public sealed record HelpTopic(string Slug, string Anchor)
{
    /// <summary>The file the article is read from, in the version's culture folder.</summary>
    public string FileName => Slug + ".html";

    /// <summary>The fragment of the URL, with its '#', or empty without an anchor.</summary>
    public string Fragment => Anchor.Length > 0 ? "#" + Anchor : string.Empty;

    /// <summary>The article, with the fragment it is asked for.</summary>
    public override string ToString() => Slug + Fragment;
}

namespace Lab.Desktop.Application.Shell;

/// <summary>Why Help could not produce the requested article.</summary>
public enum HelpLookupFailure
{
    /// <summary>The shipped manifest could not be found or parsed as a Help manifest.</summary>
    ManifestMissing,

    /// <summary>The requested slug is absent from the manifest.</summary>
    ArticleMissing,

    /// <summary>The requested slug was present but escaped the resource directory.</summary>
    UnsafePath,

    /// <summary>The article file is absent or could not be read.</summary>
    ArticleUnavailable,

    /// <summary>No readable help is installed for the running version.</summary>
    NotInstalled,

    /// <summary>The help of the running version is not written in the requested culture.</summary>
    CultureMissing,
}

/// <summary>One topic shown in Help, with enough metadata for an in-app index.</summary>
public sealed record HelpArticle(
    string Slug,
    string Title,
    string Summary,
    IReadOnlyList<string> Sections,
    string Text,
    IReadOnlyList<string> Related);

/// <summary>A searchable article match with the section headings that produced it.</summary>
public sealed record HelpArticleSummary(
    string Slug,
    string Title,
    string Summary,
    IReadOnlyList<string> MatchedSections);

/// <summary>The complete result of resolving one Help request.</summary>
public sealed record HelpReadResult(
    string Version,
    string ProductVersion,
    string Culture,
    string StationCulture,
    IReadOnlyList<string> Cultures,
    HelpArticle? Article,
    IReadOnlyList<HelpArticleSummary> Suggestions,
    HelpLookupFailure? Failure,
    string? Diagnostic);

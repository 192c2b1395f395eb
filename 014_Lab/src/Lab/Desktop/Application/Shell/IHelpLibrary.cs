namespace Lab.Desktop.Application.Shell;

/// <summary>The help articles of this installation, as readers and agent tools search and read them.</summary>
public interface IHelpLibrary
{
    /// <summary>Finds articles by what they are about; an empty query browses every article.</summary>
    HelpSearchResult Search(string query, string? culture = null, int limit = 10);

    /// <summary>Reads the whole of an article by its slug.</summary>
    HelpReadResult Read(string article, string? culture = null);
}

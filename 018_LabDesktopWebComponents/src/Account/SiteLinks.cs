namespace Lab.Desktop.Web.Components.Account;

/// <summary>Links to pages of the account site the station signs in to.</summary>
internal static class SiteLinks
{
    /// <summary>The address of <paramref name="path"/> on the site at <paramref name="authority"/>.</summary>
    public static string OnSite(string authority, string path) =>
        new Uri(new Uri(authority), path).AbsoluteUri;
}

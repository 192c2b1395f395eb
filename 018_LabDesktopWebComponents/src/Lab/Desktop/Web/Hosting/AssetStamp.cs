namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// The stamp every served stylesheet and script carries (<c>?v=</c>). It changes with each build of
/// the web components, so a browser holding an older copy fetches the new one, while a request that
/// carries the current stamp may be cached for good.
/// </summary>
public static class AssetStamp
{
    public static string Value { get; } = typeof(AssetStamp).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..12];
}

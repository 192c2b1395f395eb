namespace Lab.Desktop.Domain.Features.Update.Primitives;

/// <summary>Appsettings "AppUpdate": where releases are published. Blank means there is no feed to ask.</summary>
public sealed class AppUpdateOptions
{
    /// <summary>The release server address this build asks for its updates.</summary>
    public string? FeedUrl { get; set; }
}

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's HomeStrings resource (HomeStrings.resx beside it).</summary>
public sealed class HomeStrings { }

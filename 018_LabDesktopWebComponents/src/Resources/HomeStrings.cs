namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's HomeStrings resource (HomeStrings.resx beside it).</summary>
public sealed class HomeStrings { }

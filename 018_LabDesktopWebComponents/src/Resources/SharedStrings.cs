namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's SharedStrings resource (SharedStrings.resx beside it).</summary>
public sealed class SharedStrings { }

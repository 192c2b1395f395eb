namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's ProcessStrings resource (ProcessStrings.resx beside it).</summary>
public sealed class ProcessStrings { }

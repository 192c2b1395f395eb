namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's ValidationStrings resource (ValidationStrings.resx beside it).</summary>
public sealed class ValidationStrings { }

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's ShellStrings resource (ShellStrings.resx beside it).</summary>
public sealed class ShellStrings { }

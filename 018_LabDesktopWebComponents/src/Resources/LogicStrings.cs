namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's LogicStrings resource (LogicStrings.resx beside it).</summary>
public sealed class LogicStrings { }

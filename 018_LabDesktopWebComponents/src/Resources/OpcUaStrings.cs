namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's OpcUaStrings resource (OpcUaStrings.resx beside it).</summary>
public sealed class OpcUaStrings { }

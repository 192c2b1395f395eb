namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's OpcUaStrings resource (OpcUaStrings.resx beside it).</summary>
public sealed class OpcUaStrings { }

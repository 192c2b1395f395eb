namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's ConnectorStrings resource (ConnectorStrings.resx beside it).</summary>
public sealed class ConnectorStrings { }

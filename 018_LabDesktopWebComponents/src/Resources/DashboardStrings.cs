namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's DashboardStrings resource (DashboardStrings.resx beside it).</summary>
public sealed class DashboardStrings { }

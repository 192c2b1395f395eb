namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's StationBrokerStrings resource (StationBrokerStrings.resx beside it).</summary>
public sealed class StationBrokerStrings { }

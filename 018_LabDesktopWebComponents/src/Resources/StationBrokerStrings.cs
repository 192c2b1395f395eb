namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's StationBrokerStrings resource (StationBrokerStrings.resx beside it).</summary>
public sealed class StationBrokerStrings { }

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's TourStrings resource (TourStrings.resx beside it).</summary>
public sealed class TourStrings { }

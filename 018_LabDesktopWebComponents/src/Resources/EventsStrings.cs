namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's EventsStrings resource (EventsStrings.resx beside it).</summary>
public sealed class EventsStrings { }

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's SettingsStrings resource (SettingsStrings.resx beside it).</summary>
public sealed class SettingsStrings { }

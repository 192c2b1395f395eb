namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's WelcomeStrings resource (WelcomeStrings.resx beside it).</summary>
public sealed class WelcomeStrings { }

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's AccountStrings resource (AccountStrings.resx beside it).</summary>
public sealed class AccountStrings { }

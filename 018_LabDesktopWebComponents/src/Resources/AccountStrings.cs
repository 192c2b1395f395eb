namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's AccountStrings resource (AccountStrings.resx beside it).</summary>
public sealed class AccountStrings { }

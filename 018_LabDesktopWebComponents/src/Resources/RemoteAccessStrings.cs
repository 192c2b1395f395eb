namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's RemoteAccessStrings resource (RemoteAccessStrings.resx beside it).</summary>
public sealed class RemoteAccessStrings { }

namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's AgentStrings resource (AgentStrings.resx beside it).</summary>
public sealed class AgentStrings { }

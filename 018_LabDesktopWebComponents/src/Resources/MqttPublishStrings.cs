namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's MqttPublishStrings resource (MqttPublishStrings.resx beside it).</summary>
public sealed class MqttPublishStrings { }

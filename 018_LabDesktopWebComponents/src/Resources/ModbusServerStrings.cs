namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's ModbusServerStrings resource (ModbusServerStrings.resx beside it).</summary>
public sealed class ModbusServerStrings { }

using System;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>A Sparkplug metric property: a named, typed value accompanying a metric.</summary>
    internal sealed record SparkplugProperty(string Key, SparkplugDataType Type, object? Value);
}

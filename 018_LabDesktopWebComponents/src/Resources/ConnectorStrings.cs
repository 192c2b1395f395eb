namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's ConnectorStrings resource (ConnectorStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class ConnectorStrings
{
    public const string Broker_PublishPrefixInvalid = nameof(Broker_PublishPrefixInvalid);
    public const string Refusal_SparkplugIdInvalid = nameof(Refusal_SparkplugIdInvalid);
}

/*
 * Gives the MQTT publish view's localized resource a type for IStringLocalizer<MqttPublishStrings>
 * to bind to, and lists the keys the code names through nameof. The class has no state or
 * behaviour beyond these constants.
 */
namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's MqttPublishStrings resource (MqttPublishStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class MqttPublishStrings
{
    /// <summary>
    /// Each value is its constant's own name. Renaming a constant therefore changes the key that
    /// gets looked up, and the matching .resx entry must be renamed in step or the lookup falls
    /// back to showing the key text.
    /// </summary>
    public const string Format_Json = nameof(Format_Json);
    public const string Format_SparkplugB = nameof(Format_SparkplugB);
    /// <summary>
    /// The prefixes Format_, Publish_ and Row_ only group the keys for reading. The whole string,
    /// prefix included, is the key the resource file must hold.
    /// </summary>
    public const string Publish_BrokerOff = nameof(Publish_BrokerOff);
    public const string Publish_ColumnAccess = nameof(Publish_ColumnAccess);
    public const string Publish_ColumnMetric = nameof(Publish_ColumnMetric);
    public const string Publish_ColumnSource = nameof(Publish_ColumnSource);
    public const string Publish_ColumnTopic = nameof(Publish_ColumnTopic);
    public const string Publish_Delete = nameof(Publish_Delete);
    public const string Publish_DeleteTooltip = nameof(Publish_DeleteTooltip);
    public const string Publish_DeleteTooltipNoSource = nameof(Publish_DeleteTooltipNoSource);
    public const string Publish_EdgeNodeLabel = nameof(Publish_EdgeNodeLabel);
    public const string Publish_Empty = nameof(Publish_Empty);
    public const string Publish_FormatLabel = nameof(Publish_FormatLabel);
    public const string Publish_FormatTooltip = nameof(Publish_FormatTooltip);
    public const string Publish_GroupLabel = nameof(Publish_GroupLabel);
    public const string Publish_GroupTooltip = nameof(Publish_GroupTooltip);
    /// <summary>
    /// The constants stay sorted by name, so a new key belongs at its alphabetical place. Because
    /// two constants in one class cannot share a name, each key here is unique.
    /// </summary>
    public const string Publish_New = nameof(Publish_New);
    public const string Publish_PrefixLabel = nameof(Publish_PrefixLabel);
    public const string Publish_PrefixTooltip = nameof(Publish_PrefixTooltip);
    public const string Publish_Sub = nameof(Publish_Sub);
    public const string Publish_SubSparkplug = nameof(Publish_SubSparkplug);
    public const string Publish_Title = nameof(Publish_Title);
    public const string Publish_WritesGuard = nameof(Publish_WritesGuard);
    public const string Publish_WritesGuardSparkplug = nameof(Publish_WritesGuardSparkplug);
    public const string Row_AccessLabel = nameof(Row_AccessLabel);
    public const string Row_AlarmNote = nameof(Row_AlarmNote);
    public const string Row_MissingNote = nameof(Row_MissingNote);
    public const string Row_NoSource = nameof(Row_NoSource);
    public const string Row_NoSourceNote = nameof(Row_NoSourceNote);
    public const string Row_SourceLabel = nameof(Row_SourceLabel);
    public const string Row_SourceTakesNoWrites = nameof(Row_SourceTakesNoWrites);
    /// <summary>
    /// Several keys appear both plain and with Sparkplug in the name, for example Row_AlarmNote and
    /// Row_SparkplugAlarmNote. Each of these is a separate entry and must exist in the resource
    /// file on its own.
    /// </summary>
    public const string Row_SparkplugAlarmMetrics = nameof(Row_SparkplugAlarmMetrics);
    public const string Row_SparkplugAlarmNote = nameof(Row_SparkplugAlarmNote);
    public const string Row_SparkplugDeviceMetric = nameof(Row_SparkplugDeviceMetric);
    public const string Row_SparkplugMissingNote = nameof(Row_SparkplugMissingNote);
    public const string Row_SparkplugNodeMetric = nameof(Row_SparkplugNodeMetric);
    public const string Row_SparkplugValueNote = nameof(Row_SparkplugValueNote);
    public const string Row_SparkplugWritableNote = nameof(Row_SparkplugWritableNote);
    public const string Row_TopicLabel = nameof(Row_TopicLabel);
    public const string Row_TopicTooltip = nameof(Row_TopicTooltip);
    public const string Row_ValueNote = nameof(Row_ValueNote);
    public const string Row_WritableNote = nameof(Row_WritableNote);
    public const string Row_WriteTopicLabel = nameof(Row_WriteTopicLabel);
}

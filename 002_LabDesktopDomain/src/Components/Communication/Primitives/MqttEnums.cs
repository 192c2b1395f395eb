namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What a device's MQTT broker carries: one topic per value, or a Sparkplug B payload of the topic's own.</summary>
public enum MqttDeviceMode
{
    /// <summary>
    /// Plain is the default mode.
    /// </summary>
    Plain,
    SparkplugB
}

/// <summary>How a source is published: as a JSON container in its own topic, or as a Sparkplug B metric.</summary>
public enum MqttPublishFormat
{
    /// <summary>
    /// Json is the default publish format.
    /// </summary>
    Json,
    SparkplugB
}

/// <summary>Why a publish entry cannot be accepted: the topic is missing or not a valid publish topic, its source collides with one already published, or the source is gone.</summary>
public enum MqttPublishRefusalReason
{
    BrokerMissing,
    DuplicateSource,
    DuplicateTopic,
    TopicRequired,
    TopicWildcard,
    TopicReserved,
    TopicMalformed,
    RowGone,
    SourceRequiredForWrites,
    SourceNotWritable,
    /// <summary>
    /// A publish topic that is already in use as a write topic.
    /// </summary>
    TopicIsWriteTopic
}

/// <summary>Everything wrong with one tag's MQTT topics.</summary>
public enum MqttTagFault
{
    None,
    TopicRequired,
    TopicHasWildcard,
    TopicInvalid,
    ValuePathMalformed,
    CommandTopicRequired,
    CommandTopicHasWildcard,
    CommandTopicInvalid,
    /// <summary>
    /// A payload template whose placeholder is not as it should be.
    /// </summary>
    PayloadTemplatePlaceholder,
    PayloadTemplateNotJson,
    /// <summary>
    /// A Sparkplug B tag with no metric named.
    /// </summary>
    MetricRequired
}

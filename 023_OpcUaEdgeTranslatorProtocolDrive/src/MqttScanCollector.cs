using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// What one passive listen on a broker held.
    /// </summary>
    /// <remarks>
    /// A Sparkplug payload that does not decode is not evidence of an edge node: it is dropped,
    /// so a decoy published under the Sparkplug prefix cannot manufacture a folder.
    /// </remarks>
    internal sealed class MqttScanCollector
    {
        /// <summary>
        /// Topics one non-Sparkplug filter may hold at once, so that a careless <c>#</c> filter
        /// cannot grow the held topics without bound.
        /// </summary>
        public const int MaximumTopics = 500;

        /// <summary>
        /// A null filter means only Sparkplug topics are collected and every plain topic is
        /// ignored.
        /// </summary>
        private readonly string? _topicFilter;
        /// <summary>
        /// Edge nodes are keyed by group and node id together, so the same node id in two groups
        /// gives two nodes.
        /// </summary>
        private readonly ConcurrentDictionary<(string Group, string Node), SparkplugEdgeNode> _edgeNodes = new();
        private readonly ConcurrentDictionary<string, MqttHeldMessage> _topics = new(StringComparer.Ordinal);

        public MqttScanCollector(string? topicFilter)
        {
            _topicFilter = topicFilter;
        }

        /// <summary>
        /// Set when a non-Sparkplug filter held more than <see cref="MaximumTopics"/> topics and
        /// some were dropped.
        /// </summary>
        public bool TopicsTruncated { get; private set; }

        /// <summary>
        /// Takes one message the broker delivered, judging it by its topic.
        /// </summary>
        /// <param name="topic">The topic the broker named.</param>
        /// <param name="payload">Whatever the topic carried; binary is expected and not an error.</param>
        /// <param name="arrivedUtc">When the message arrived.</param>
        /// <param name="retained">Whether the broker marked the message as retained.</param>
        public void Accept(string topic, byte[] payload, DateTime arrivedUtc, bool retained)
        {
            if (string.IsNullOrEmpty(topic)) { return; }

            // Sparkplug topics return from this branch whether or not the payload decodes, so they
            // never reach the plain-topic store.
            if (SparkplugTopicName.TryParse(topic, out var name))
            {
                try
                {
                    var message = SparkplugPayloadCodec.Decode(payload);
                    // GetOrAdd can run the factory twice under a race, but only one node is stored
                    // and receives the message.
                    _edgeNodes
                        .GetOrAdd((name.GroupId, name.EdgeNodeId), key => new SparkplugEdgeNode(key.Group, key.Node))
                        .Accept(name, message, arrivedUtc);
                }
                catch (InvalidProtocolBufferException)
                {
                    // Not a Sparkplug B payload: counting it would manufacture a folder.
                }
                return;
            }

            // Sparkplug topics go through the Sparkplug path above; only the filter's own topics are held.
            if (_topicFilter is null
                || topic.StartsWith("spBv1.0/", StringComparison.Ordinal)
                || !MqttTopic.Matches(_topicFilter, topic))
            {
                return;
            }

            // Bound the held topics. A topic already held may always be replaced, so the answer stays
            // the latest message per topic.
            if (_topics.Count >= MaximumTopics && !_topics.ContainsKey(topic))
            {
                // The flag is never cleared; once set it stays true for the life of this
                // collector.
                TopicsTruncated = true;
                return;
            }

            // The indexer overwrites, keeping only the latest message per topic.
            _topics[topic] = new MqttHeldMessage(payload, arrivedUtc, retained);
        }

        /// <summary>
        /// The edge nodes that are not yet born.
        /// </summary>
        public IReadOnlyList<SparkplugEdgeNode> EdgeNodesAwaitingBirth =>
            [.. _edgeNodes.Values.Where(node => !node.IsBorn)];

        /// <summary>
        /// The edge nodes in deterministic order, so the folder cannot change between two
        /// readings of the same state.
        /// </summary>
        public IReadOnlyList<SparkplugEdgeNode> EdgeNodes =>
            [.. _edgeNodes.Values
                .OrderBy(node => node.GroupId, StringComparer.Ordinal)
                .ThenBy(node => node.EdgeNodeId, StringComparer.Ordinal)];

        /// <summary>The topics seen under the filter, in ordinal order.</summary>
        public IReadOnlyList<KeyValuePair<string, MqttHeldMessage>> Topics =>
            [.. _topics.OrderBy(entry => entry.Key, StringComparer.Ordinal)];
    }
}

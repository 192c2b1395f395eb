using System;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;

namespace App.Mqtt;

/// <summary>
/// Writes the MQTT publication's delivery faults and recoveries to the log.
/// <para>
/// A rejected publish or a refused write repeats every pass until one succeeds, so the run of
/// equal failures is reported once and then as a summary, through
/// <see cref="RepeatedFailureTracker"/>. A recovery is reported with the failures it ended.
/// </para>
/// </summary>
internal sealed class MqttPublicationLogger
{
    private const string MqttContext = "MQTT publication";
    private const string Operation = "Publish";
    private const string WriteOperation = "Write";

    private readonly RepeatedFailureTracker tracker;

    /// <param name="time">The clock; the production default runs on the system time.</param>
    public MqttPublicationLogger(TimeProvider? time = null)
    {
        // A null time is passed through to the tracker as is.
        tracker = new RepeatedFailureTracker(time);
    }

    private static ILogger Log => AppLog.For(LogSource.Process, MqttContext);

    /// <summary>
    /// A publish to the broker was refused.
    /// </summary>
    public void LogPublishFailures(string broker, string topic, string cause)
    {
        // Publish failures are keyed by broker only, so one run of failures spans all topics and
        // the logged topic is that of the first failure.
        RepeatedFailureOperation operation = new(MqttContext, broker, null, Operation);
        foreach (RepeatedFailureNotice notice in tracker.Observe(operation, cause))
        {
            // Only Started and Summary notices are logged; any other kind the tracker yields is
            // dropped.
            if (notice.Kind == RecoveryOutcome.Started)
            {
                Log.Warning(
                    "MQTT publication to {Broker:l} failed on topic '{Topic:l}': {Cause:l} Repeated equal failures will be summarized.",
                    broker, topic, notice.CauseSentence);
            }
            else if (notice.Kind == RecoveryOutcome.Summary)
            {
                Log.Warning(
                    "MQTT publication to {Broker:l} still fails: {SuppressedCount} equal failure(s) over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    broker, notice.SuppressedCount, notice.Duration.TotalSeconds, notice.TotalFailures, notice.Cause);
            }
        }
    }

    /// <summary>
    /// Publishing recovered after failing.
    /// </summary>
    public void LogPublishRecovered(string broker)
    {
        RepeatedFailureOperation operation = new(MqttContext, broker, null, Operation);
        // The tracker gives null when no failure run is open for this key, so a success without
        // earlier failures logs nothing.
        RepeatedFailureNotice? notice = tracker.Recover(operation);
        if (notice is not null)
        {
            Log.Information(
                "MQTT publication to {Broker:l} delivers again after {FailureCount} failure(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                broker, notice.TotalFailures, notice.Duration.TotalSeconds, notice.Cause);
        }
    }

    /// <summary>
    /// A write received from the broker on a topic was not written.
    /// </summary>
    public void LogWriteFailures(string broker, string topic, string cause)
    {
        // Write refusals are keyed per topic, so each topic keeps its own run and recovery.
        RepeatedFailureOperation operation = new(MqttContext, broker, topic, WriteOperation);
        foreach (RepeatedFailureNotice notice in tracker.Observe(operation, cause))
        {
            if (notice.Kind == RecoveryOutcome.Started)
            {
                Log.Warning(
                    "MQTT write from {Broker:l} on topic '{Topic:l}' was not written: {Cause:l} Repeated equal refusals will be summarized.",
                    broker, topic, notice.CauseSentence);
            }
            else if (notice.Kind == RecoveryOutcome.Summary)
            {
                Log.Warning(
                    "MQTT writes from {Broker:l} on topic '{Topic:l}' are still not written: {SuppressedCount} equal refusal(s) over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    broker, topic, notice.SuppressedCount, notice.Duration.TotalSeconds, notice.TotalFailures, notice.Cause);
            }
        }
    }

    /// <summary>Writes on the topic go through again.</summary>
    public void LogWriteRecovered(string broker, string topic)
    {
        RepeatedFailureOperation operation = new(MqttContext, broker, topic, WriteOperation);
        RepeatedFailureNotice? notice = tracker.Recover(operation);
        if (notice is not null)
        {
            Log.Information(
                "MQTT writes from {Broker:l} on topic '{Topic:l}' go through again after {FailureCount} refusal(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                broker, topic, notice.TotalFailures, notice.Duration.TotalSeconds, notice.Cause);
        }
    }

    /// <summary>The edge node announced its birth.</summary>
    public void LogEdgeNodeBirth(string broker, string group, string edgeNode, int nodeMetrics, int devices, string reason)
    {
        Log.ForContext("Operation", Operation, destructureObjects: false).Information(
            "MQTT publication to {Broker:l}: the Sparkplug B edge node {Group:l}/{EdgeNode:l} announced its birth because {Reason:l}, with {NodeMetrics} metric(s) of its own and {Devices} device(s).",
            broker, group, edgeNode, reason, nodeMetrics, devices);
    }

    /// <summary>One command's metric was not acted on, with every command that failed the same way.</summary>
    public void LogMetricCommandFailures(string broker, string topic, string? metric, string cause)
    {
        // Command refusals share WriteOperation with plain writes; CommandKey adds the metric so
        // each metric keeps its own run.
        RepeatedFailureOperation operation = new(MqttContext, broker, CommandKey(topic, metric), WriteOperation);
        foreach (RepeatedFailureNotice notice in tracker.Observe(operation, cause))
        {
            if (notice.Kind == RecoveryOutcome.Started)
            {
                Log.Warning(
                    "MQTT Sparkplug B command from {Broker:l} on '{Topic:l}' for metric '{Metric:l}' was not acted on: {Cause:l} Repeated equal refusals will be summarized.",
                    broker, topic, metric ?? "(none)", notice.CauseSentence);
            }
            else if (notice.Kind == RecoveryOutcome.Summary)
            {
                Log.Warning(
                    "MQTT Sparkplug B commands from {Broker:l} on '{Topic:l}' for metric '{Metric:l}' are still not acted on: {SuppressedCount} equal refusal(s) over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    broker, topic, metric ?? "(none)", notice.SuppressedCount, notice.Duration.TotalSeconds, notice.TotalFailures, notice.Cause);
            }
        }
    }

    /// <summary>Commands are acted on again after refusals for the same metric.</summary>
    public void LogMetricCommandRecovered(string broker, string topic, string metric)
    {
        // The key must match the one used in LogMetricCommandFailures for the recovery to close
        // that run.
        RepeatedFailureOperation operation = new(MqttContext, broker, CommandKey(topic, metric), WriteOperation);
        RepeatedFailureNotice? notice = tracker.Recover(operation);
        if (notice is not null)
        {
            Log.Information(
                "MQTT Sparkplug B commands from {Broker:l} on '{Topic:l}' for metric '{Metric:l}' are written again after {FailureCount} refusal(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                broker, topic, metric, notice.TotalFailures, notice.Duration.TotalSeconds, notice.Cause);
        }
    }

    private static string CommandKey(string topic, string? metric)
    {
        // Without a metric the key equals the topic alone, so a metric-less command shares the run
        // of plain writes on that topic. With topic "a/b" and metric "m" the key is "a/b|m".
        return metric is null ? topic : topic + "|" + metric;
    }

    /// <summary>One broker pass ended in a fault that was not a rejected publish.</summary>
    public void LogPassError(Exception ex)
    {
        // Pass faults use a key without broker or topic, so all passes share one run; only its
        // start is logged with the exception, and summaries are not written.
        RepeatedFailureOperation operation = new(MqttContext, null, null, "Pass");
        foreach (RepeatedFailureNotice notice in tracker.Observe(operation, ex.Message))
        {
            if (notice.Kind == RecoveryOutcome.Started)
            {
                Log.Error(ex, "MQTT publication could not complete a pass; it tries again.");
            }
        }
    }
}

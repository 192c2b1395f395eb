using System;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// A tag value as read in-process, with its timestamp and whether the device was connected.
/// </summary>
public sealed class InProcessTagSnapshot
{
    /// <summary>
    /// Values are stored as given; Connected lets a reader tell a stale value from a live one.
    /// </summary>
    public InProcessTagSnapshot(string tagName, object? value, DateTime timestamp, bool connected)
    {
        TagName = tagName;
        Value = value;
        Timestamp = timestamp;
        Connected = connected;
    }

    public string TagName { get; }

    public object? Value { get; }

    public DateTime Timestamp { get; }

    public bool Connected { get; }
}

using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// The structured refusal a thrown write failure carries, so a reader on the station finds why the
/// write was refused without reading the message text.
/// </summary>
public static class ThrownWriteRefusal
{
    private static readonly ConditionalWeakTable<Exception, WriteRefusal> Refusals = new();

    /// <summary>Attaches the refusal to the exception and returns the same exception.</summary>
    public static TException Carrying<TException>(TException exception, WriteRefusal refusal)
        where TException : Exception
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(refusal);
        Refusals.AddOrUpdate(exception, refusal);
        return exception;
    }

    /// <summary>The refusal the failure or any exception it wraps carries; null when none does.</summary>
    public static WriteRefusal? Of(Exception? failure) => ThrownFinding.Find(failure, Refusals);
}

/// <summary>
/// The equipment setting a thrown failure says the device refused, so the station can show which
/// setting to change.
/// </summary>
public static class ThrownEquipmentSetting
{
    private static readonly ConditionalWeakTable<Exception, EquipmentSettingFinding> Findings = new();

    /// <summary>Attaches the finding to the exception and returns the same exception.</summary>
    public static TException Carrying<TException>(TException exception, EquipmentSettingFinding finding)
        where TException : Exception
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(finding);
        Findings.AddOrUpdate(exception, finding);
        return exception;
    }

    /// <summary>The finding the failure or any exception it wraps carries; null when none does.</summary>
    public static EquipmentSettingFinding? Of(Exception? failure) => ThrownFinding.Find(failure, Findings);
}

internal static class ThrownFinding
{
    /// <summary>
    /// Looks at the failure, then at what it wraps (every inner exception of an aggregate), and
    /// answers the first attached value; the outermost wins.
    /// </summary>
    internal static T? Find<T>(Exception? failure, ConditionalWeakTable<Exception, T> table)
        where T : class
    {
        var pending = new Queue<Exception>();
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        if (failure is not null)
            pending.Enqueue(failure);

        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!seen.Add(current))
                continue;
            if (table.TryGetValue(current, out var value))
                return value;
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    pending.Enqueue(inner);
            }
            else if (current.InnerException is { } inner)
            {
                pending.Enqueue(inner);
            }
        }

        return null;
    }
}

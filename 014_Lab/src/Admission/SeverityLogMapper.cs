/*
 * Maps an occurrence severity to the Serilog level it is logged at: Warning stays Warning and
 * Critical becomes Error.
 */
#nullable enable
using Lab.Desktop.Domain.Features.Process.Primitives;
using Serilog.Events;

namespace Admission;

internal static class SeverityLogMapper
{
    /// <summary>
    /// Any other severity, including values outside the enum, falls back to Information.
    /// </summary>
    public static LogEventLevel ToLogEventLevel(OccurrenceSeverity severity) => severity switch
    {
        OccurrenceSeverity.Warning => LogEventLevel.Warning,
        OccurrenceSeverity.Critical => LogEventLevel.Error,
        _ => LogEventLevel.Information
    };
}

/*
 * Builds a sequential identifier string by checking the field's configuration, the counter range
 * and any required codes, then joining the field's ordered parts. Each failed check throws
 * ProcessConfigurationException with a refusal, so no partial value is returned. Calendar parts
 * come from the date of the given time, and every number is formatted with invariant culture.
 */
using System;
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// Formats a sequential value from its ordered configured parts.
/// The formatter itself is pure.
/// </summary>
public static class SequentialMetadataFormatter
{
    /// <summary>
    ///     Builds the configured external format. Calendar parts use the local day in
    ///     which the procedure record was accepted. A configured code must have a
    ///     non-empty value.
    /// </summary>
    public static string Format(
        MetadataField field,
        long counter,
        DateTimeOffset localAcceptedAt,
        string? unitCode,
        string? procedureCode)
    {
        var configurationRefusal = field.ValidateSequentialConfiguration();
        if (configurationRefusal is not null)
        {
            throw new ProcessConfigurationException(configurationRefusal);
        }

        // Valid counters run from zero to MaximumCounterValue inclusive; the refusal carries that
        // maximum.
        if (counter < 0 || counter > field.MaximumCounterValue)
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(
                    ProcedureRefusalReason.SequentialCounterValueOutOfRange,
                    field.Name,
                    field.MaximumCounterValue));
        }

        // Codes are required only when the field uses them, and a whitespace-only code counts as
        // missing. The Trim calls on these codes below depend on these checks.
        if (field.UsesUnitCode && string.IsNullOrWhiteSpace(unitCode))
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.SequentialUnitCodeMissing, field.Name));
        }

        if (field.UsesProcedureCode && string.IsNullOrWhiteSpace(procedureCode))
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.SequentialProcedureCodeMissing, field.Name));
        }

        // DateTimeOffset.Date keeps the value's own offset, so 23:30 at +02:00 stays on that local
        // day even though UTC has moved to the next.
        var day = localAcceptedAt.Date;
        var value = new StringBuilder();
        foreach (var part in field.OrderedSequenceParts)
        {
            // A two-digit year is the year modulo 100, zero-padded. With padding on and
            // CounterDigits 4, counter 7 gives "0007"; with padding off it gives "7". A null fixed
            // text or an unknown part kind adds nothing.
            value.Append(part.Kind switch
            {
                MetadataSequencePartKind.FixedText => part.Text ?? string.Empty,
                MetadataSequencePartKind.Year =>
                    part.YearDigits == 2
                        ? (day.Year % 100).ToString("D2", CultureInfo.InvariantCulture)
                        : day.Year.ToString("D4", CultureInfo.InvariantCulture),
                MetadataSequencePartKind.Month => day.Month.ToString("D2", CultureInfo.InvariantCulture),
                MetadataSequencePartKind.Day => day.Day.ToString("D2", CultureInfo.InvariantCulture),
                MetadataSequencePartKind.Counter => field.PadCounterWithZeros
                    ? counter.ToString($"D{field.CounterDigits}", CultureInfo.InvariantCulture)
                    : counter.ToString(CultureInfo.InvariantCulture),
                MetadataSequencePartKind.UnitCode => unitCode!.Trim(),
                MetadataSequencePartKind.ProcedureCode => procedureCode!.Trim(),
                _ => string.Empty
            });
        }

        return value.ToString();
    }
}

using System.Globalization;
using System.Text;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

public static class RunCsvBuilder
{
    /// <summary>
    /// Builds the run CSV. Every timestamp — the timestamp column and a timestamp channel value —
    /// is rendered by the operator's locale, so changing the locale produces a different CSV.
    /// </summary>
    public static string Build(DaqHistory history, IReadOnlyList<DaqAcquisition> acquisitions, DecimalSeparatorStyle decimalSeparator, ILocalizationService localization)
    {
        // Comma decimals need a different field separator, so both come from the same choice.
        var comma = decimalSeparator is DecimalSeparatorStyle.Comma;
        var separator = CsvText.SeparatorFor(comma);

        // FR-0024 / FR-0085: a culture-explicit separator, so the CSV shape does not follow
        // the process thread's interactive culture.
        var numbers = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        numbers.NumberDecimalSeparator = comma ? "," : ".";
        numbers.NumberGroupSeparator = string.Empty;

        // The null check comes after the format setup, but before history is first read.
        ArgumentNullException.ThrowIfNull(history);
        // Columns follow channel index order, and the value loop below walks the same list, so
        // headers and cells stay aligned.
        List<DaqChannelSnapshot> snapshots = [.. history.Channels.OrderBy(c => c.ChannelIndex)];
        var output = new StringBuilder();

        // FR-0137 / AC-0089: the header names the reference zone.
        var timestampHeader = $"Timestamp ({DateTimeReadout.ZoneLabel()})";
        output.AppendJoin(
            separator,
            new[] { CsvText.Value(timestampHeader, separator) }
                .Concat(snapshots.SelectMany(channel =>
                {
                    // A non-blank alias replaces the name; a unit adds a suffix, e.g. "Flow
                    // [L/min]", and each channel gets a value column plus a "... Quality" column.
                    var channelName = string.IsNullOrWhiteSpace(channel.Alias) ? channel.Name : channel.Alias;
                    var columnName = string.IsNullOrEmpty(channel.EngineeringUnit)
                        ? channelName
                        : $"{channelName} [{channel.EngineeringUnit}]";

                    return new[] { CsvText.Field(columnName, separator), CsvText.Field($"{columnName} Quality", separator) };
                })));
        output.AppendLine();

        foreach (DaqAcquisition acquisition in acquisitions)
        {
            output.Append(CsvText.Value(DateTimeReadout.Timestamp(acquisition.Timestamp, localization), separator));

            foreach (DaqChannelSnapshot channel in snapshots)
            {
                output.Append(separator);
                output.Append(Render(acquisition.ValueAt(channel.ChannelIndex), numbers, separator, localization));
                output.Append(separator);
                // Anything but Good quality is written as "Unavailable", so the CSV keeps only two
                // quality states.
                output.Append(acquisition.QualityAt(channel.ChannelIndex) == DaqValueQuality.Good
                    ? "Good" : "Unavailable");
            }

            output.AppendLine();
        }

        return output.ToString();
    }

    /// <summary>
    /// Each type has its own fixed rendering: doubles use the chosen decimal mark, longs are
    /// invariant, timestamps follow the locale, and other values are quoted as text when needed.
    /// Null becomes an empty cell.
    /// </summary>
    private static string Render(object? value, NumberFormatInfo numbers, char separator, ILocalizationService localization) => value switch
    {
        // FR-0085: numeric fidelity is preserved — doubles are written in their dominant precision.
        null => string.Empty,
        bool booleanValue => booleanValue ? "true" : "false",
        double doubleValue => doubleValue.ToString(numbers),
        long longValue => longValue.ToString(CultureInfo.InvariantCulture),
        DateTimeOffset timestamp => CsvText.Value(DateTimeReadout.Timestamp(timestamp, localization), separator),
        _ => CsvText.Field(value.ToString(), separator),
    };
}

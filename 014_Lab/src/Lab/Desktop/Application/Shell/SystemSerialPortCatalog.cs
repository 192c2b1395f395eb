/*
 * Lists the serial ports the system reports, in a clean and stable order for display. The name
 * source is injected and defaults to SerialPort.GetPortNames, so tests can supply their own names.
 * GetPortNames drops blank names, trims the rest, removes case-insensitive duplicates and sorts
 * with SerialPortNameComparer, which orders digit runs by number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using Lab.Desktop.Domain.Components.Communication.Abstractions;

namespace Lab.Desktop.Application.Shell;

internal sealed class SystemSerialPortCatalog : ISerialPortCatalog
{
    /// <summary>
    /// Source of the raw names; never null after construction.
    /// </summary>
    private readonly Func<string[]> _getPortNames;

    public SystemSerialPortCatalog()
        : this(SerialPort.GetPortNames)
    {
    }

    internal SystemSerialPortCatalog(Func<string[]> getPortNames)
    {
        _getPortNames = getPortNames ?? throw new ArgumentNullException(nameof(getPortNames));
    }

    public IReadOnlyList<string> GetPortNames()
    {
        try
        {
            // Trimming happens before Distinct, so a name with a leading space and the same name
            // in lower case count as one port; the first spelling seen is kept.
            return _getPortNames()
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, SerialPortNameComparer.Instance)
                .ToArray();
        }
        catch
        {
            // A failure to enumerate the ports means no ports to offer, not a settings failure.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Compares port names by their numerals when both have one - COM9 before COM10, the order Device Manager shows - and case-insensitively otherwise. The digit run is compared without its leading zeroes before the whole run decides, which keeps the order transitive for any real port name.
    /// </summary>
    private sealed class SerialPortNameComparer : IComparer<string>
    {
        public static SerialPortNameComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort first; two nulls, or the same instance, compare equal.
        /// </summary>
        public int Compare(string? left, string? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left is null)
            {
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            var index = 0;
            var other = 0;
            // Walks both names in step, comparing a whole digit run when both sides are on a digit
            // and a single character otherwise. Example, COM9 against COM10: the letters match,
            // then the run 9 is shorter than 10, so COM9 sorts first.
            while (index < left.Length && other < right.Length)
            {
                if (char.IsDigit(left[index]) && char.IsDigit(right[other]))
                {
                    var leftEnd = DigitEnd(left, index);
                    var rightEnd = DigitEnd(right, other);
                    var leftDigits = left.AsSpan(index, leftEnd - index);
                    var rightDigits = right.AsSpan(other, rightEnd - other);
                    var leftValue = TrimLeadingZeroes(leftDigits);
                    var rightValue = TrimLeadingZeroes(rightDigits);

                    // Length decides first, because comparing digit strings ordinally ranks "10" below "9".
                    var byLength = leftValue.Length.CompareTo(rightValue.Length);
                    if (byLength != 0)
                    {
                        return byLength;
                    }

                    var byValue = leftValue.CompareTo(rightValue, StringComparison.Ordinal);
                    if (byValue != 0)
                    {
                        return byValue;
                    }

                    // Equal when the zeroes are set apart - COM05 and COM5, the shorter run first.
                    var byRun = leftDigits.Length.CompareTo(rightDigits.Length);
                    if (byRun != 0)
                    {
                        return byRun;
                    }

                    index = leftEnd;
                    other = rightEnd;
                    continue;
                }

                // Letters compare by their invariant upper-case form, so case never changes the
                // order.
                var byCharacter = char.ToUpper(left[index], CultureInfo.InvariantCulture).CompareTo(char.ToUpper(right[other], CultureInfo.InvariantCulture));
                if (byCharacter != 0)
                {
                    return byCharacter;
                }

                index++;
                other++;
            }

            // When one name is a prefix of the other, the shorter comes first; names still equal
            // fall back to a case-insensitive ordinal comparison.
            var byRemainder = (left.Length - index).CompareTo(right.Length - other);
            return byRemainder != 0 ? byRemainder : StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }

        private static int DigitEnd(string value, int start)
        {
            var end = start;
            while (end < value.Length && char.IsDigit(value[end]))
            {
                end++;
            }

            return end;
        }

        private static ReadOnlySpan<char> TrimLeadingZeroes(ReadOnlySpan<char> value)
        {
            var zeroes = 0;
            // Stops one short of the end so a run of only zeroes keeps one digit; for example 000
            // becomes 0 rather than empty.
            while (zeroes < value.Length - 1 && value[zeroes] == '0')
            {
                zeroes++;
            }

            return value[zeroes..];
        }
    }
}

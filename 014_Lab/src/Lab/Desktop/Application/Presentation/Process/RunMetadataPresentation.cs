using System.Globalization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Run metadata rendered through the observing station's one numeral policy
/// (<see cref="StationDecimal"/>), so the detail view writes the station's
/// decimal separator.
/// <para>
/// <b>Fixed digits.</b> A number field formats with exactly the places its
/// literal declares after the point.
/// </para>
/// <para>
/// <b>Only a complete typed value formats as a number.</b> A literal with an
/// exponent, a non-finite value, or more than fifteen places or significant
/// digits shows verbatim through <see cref="StationDecimal.Show"/>. Whatever
/// does format loses a negative zero's minus sign.
/// </para>
/// </summary>
public static class RunMetadataPresentation
{
	private const int ExactDigits = 15;
	private const int ExactPlaces = 15;

	public static string ValueText(RunMetadataValue field, ILocalizationService localization)
	{
		ArgumentNullException.ThrowIfNull(field);
		// A blank value shows as a dash whatever the field kind, before any number handling.
		if (string.IsNullOrWhiteSpace(field.Value)) return "—";
		if (field.Kind != MetadataFieldKind.Numeric) return field.Value;
		var separator = StationDecimal.Of(localization);
		// A literal TypedNumber rejects still shows, verbatim, with only its separator handled by
		// Show.
		if (TypedNumber(field.Value) is not { } typed) return StationDecimal.Show(field.Value, separator);
		// Places come from the literal, so "2.50" formats with F2 as 2.50, never 2.5.
		return WithoutNegativeZero(StationDecimal.Write(typed.Number, $"F{typed.Places}", separator));
	}

	/// <summary>
	/// Whether this field is a number field whose value parses as a finite
	/// number (invariant culture, exponents allowed); a blank value or a text
	/// field does not.
	/// </summary>
	public static bool ReadsAsNumber(RunMetadataValue field)
	{
		ArgumentNullException.ThrowIfNull(field);
		return field.Kind == MetadataFieldKind.Numeric
			&& double.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
			&& double.IsFinite(value);
	}

	/// <summary>
	/// The literal as a parsed number plus the places it declares after the
	/// point, or null when it uses an exponent, is not a finite number, or
	/// declares more than fifteen places or fifteen significant digits.
	/// </summary>
	private static (double Number, int Places)? TypedNumber(string literal)
	{
		var text = literal.Trim();
		if (text.Contains('e', StringComparison.OrdinalIgnoreCase)
			|| !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
			|| !double.IsFinite(number)) return null;
		var point = text.IndexOf('.', StringComparison.Ordinal);
		var declaredPlaces = point < 0 ? 0 : text.Length - point - 1;
		// Leading zeros and the sign are skipped, so "-0.00125" counts 3 significant digits, not
		// 6.
		var visibleDigits = text.SkipWhile(character => character is < '1' or > '9').Count(char.IsAsciiDigit);
		// Fifteen digits stay within what a double holds exactly, so formatting cannot invent
		// digits.
		return declaredPlaces > ExactPlaces || visibleDigits > ExactDigits
			? null
			: (number, declaredPlaces);
	}

	/// <summary>
	/// Drops the minus sign from a written value that holds no nonzero digit,
	/// so a negative zero shows as zero.
	/// </summary>
	private static string WithoutNegativeZero(string written)
	{
		// Only a leading minus with no digit 1 to 9 is dropped; "-0.00" becomes "0.00", "-0.01"
		// stays.
		return written.StartsWith('-') && !written.Any(character => character is >= '1' and <= '9')
			? written[1..]
			: written;
	}
}

/*
 * Turns a logic address into a short reading for the dashboard canvas: either the point's value as
 * text with an optional preview, or a localized explanation of why there is none. Read rejects
 * blank addresses, placeholders, unresolved points and bad quality first, then routes the raw
 * value by the presented data type to Scalar, Colour, Icon or Image. Colour, Icon and Image
 * normalise the value through Literal, and Icon shares a one-entry static cache of sanitized SVG
 * with every caller.
 */
using Admission;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// Text holds either the rendered value or the explanation, and IsValue tells them apart; Note
/// explains why a value that exists could not be previewed.
/// </summary>
public readonly record struct AddressReading(
	string Text,
	bool IsValue,
	AddressReadingPreview Preview = AddressReadingPreview.None,
	string? Note = null)
{
	/// <summary>
	/// Keeps the markup and its sanitized result in one object, so a single reference swap always
	/// publishes a matching pair.
	/// </summary>
	private sealed record SanitizedArtwork(string Markup, string Artwork);

	/// <summary>
	/// Volatile so a reader sees the whole latest pair; two threads missing at once just both
	/// sanitize and the last write wins.
	/// </summary>
	private static volatile SanitizedArtwork? _sanitized;

	public static AddressReading? Read(ILogicAddressSpace addressSpace, string address, ILocalizationService localization, IStringLocalizer text, ApplicationDataType? presents = null, string? assetPath = null, bool paintsOnCanvas = false, IStringLocalizer? vocabulary = null)
	{
		ArgumentNullException.ThrowIfNull(text);
		// A blank address yields null, meaning no reading at all, whereas every later failure
		// returns explanatory text.
		if(string.IsNullOrWhiteSpace(address)) return null;

		if(address.Contains("{unit}", StringComparison.Ordinal))
			return new AddressReading(text["Reading_UnitPlaceholder"], IsValue: false);

		var logicAddress = LogicAddress.TryParse(address);
		// An unparsable address and an address that resolves to no point give the same message.
		if(logicAddress is null || addressSpace.Resolve(logicAddress) is not { } handle)
			return new AddressReading(text["Reading_NoPoint"], IsValue: false);
		handle.Refresh();
		if(handle.Good() is false) return new AddressReading(text["Reading_BadQuality"], IsValue: false);

		var picture = PointPicture.Read(handle, null, vocabulary);
		var read = presents switch {
			ApplicationDataType.Color => Colour(handle.ReadValue(), paintsOnCanvas, text),
			ApplicationDataType.Icon => Icon(handle.ReadValue(), text),
			ApplicationDataType.Image => Image(handle.ReadValue(), assetPath, text),
			_ => Scalar(PointPicture.Reading(handle, vocabulary), localization, text),
		};
		// The point picture's words replace the text only for a plain value; a swatch, glyph,
		// artwork or thumbnail keeps its literal, which the preview needs.
		return picture is { IsGap: false } && read.IsValue && read.Preview is AddressReadingPreview.None
			? read with { Text = picture.Words }
			: read;
	}

	private static AddressReading Scalar(object? value, ILocalizationService localization, IStringLocalizer text)
	{
		var rendered = ValueReadout.Text(value, localization);
		return string.IsNullOrEmpty(rendered)
			? new AddressReading(text["Reading_NoValue"], IsValue: false)
			: new AddressReading(rendered, IsValue: true);
	}

	private static AddressReading Colour(object? value, bool paintsOnCanvas, IStringLocalizer words)
	{
		var literal = Literal(value);
		if(string.IsNullOrEmpty(literal)) return new AddressReading(words["Reading_NoValue"], IsValue: false);
		// A colour that fails the check is still reported as a value, with a note instead of a
		// swatch.
		if(SvgSanitizer.IsSafeColor(literal) is false) return new AddressReading(literal, IsValue: true, Note: words["Reading_NotAColor"]);
		// A CSS var( reference is shown as a swatch except when it would be painted on the canvas.
		return paintsOnCanvas && literal.StartsWith("var(", StringComparison.OrdinalIgnoreCase)
			? new AddressReading(literal, IsValue: true, Note: words["Reading_NotAColorForDrawing"])
			: new AddressReading(literal, IsValue: true, AddressReadingPreview.Swatch);
	}

	private static AddressReading Icon(object? value, IStringLocalizer words)
	{
		var literal = Literal(value);
		if(string.IsNullOrEmpty(literal)) return new AddressReading(words["Reading_NoValue"], IsValue: false);
		// A value starting with '<' is treated as SVG markup; if sanitizing leaves nothing, the
		// raw markup is shown with a note.
		if(literal.StartsWith('<'))
		{
			var artwork = Sanitized(literal);
			return artwork.Length > 0
				? new AddressReading(artwork, IsValue: true, AddressReadingPreview.Artwork)
				: new AddressReading(literal, IsValue: true, Note: words["Reading_NotAnIcon"]);
		}
		return FluentIconCatalog.FindByGlyph(literal) is not null
			? new AddressReading(literal, IsValue: true, AddressReadingPreview.Glyph)
			: new AddressReading(literal, IsValue: true, Note: words["Reading_NotAnIcon"]);
	}

	private static AddressReading Image(object? value, string? assetPath, IStringLocalizer words)
	{
		var literal = Literal(value);
		if(string.IsNullOrEmpty(literal)) return new AddressReading(words["Reading_NoValue"], IsValue: false);
		// An image value must be a GUID, and a thumbnail appears only when an asset path was
		// supplied.
		if(Guid.TryParse(literal, out _) is false) return new AddressReading(literal, IsValue: true, Note: words["Reading_NotAnImage"]);
		return !string.IsNullOrEmpty(assetPath)
			? new AddressReading(assetPath, IsValue: true, AddressReadingPreview.Thumbnail)
			: new AddressReading(literal, IsValue: true, Note: words["Reading_NoImageWithId"]);
	}

	private static string Sanitized(string markup)
	{
		var cached = _sanitized;
		if(cached is not null && string.Equals(cached.Markup, markup, StringComparison.Ordinal))
			return cached.Artwork;

		var artwork = SvgSanitizer.SanitizeOrEmpty(markup);
		_sanitized = new SanitizedArtwork(markup, artwork);
		return artwork;
	}

	/// <summary>
	/// Trimming makes a whitespace-only value empty, so callers report it as no value.
	/// </summary>
	private static string? Literal(object? value) => ValueConversion.ToText(value)?.Trim();
}

namespace Lab.Desktop.Application.Presentation.Logic;

using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

/// <summary>
/// What a point holding a picture is telling the editor: the picture — an SVG, a stored picture's path,
/// or a bare CSS colour — and the words for the same picture.
/// </summary>
public sealed class PointPicture
{
    /// <summary>
    /// A picture and its words. <paramref name="isGap"/> is <see langword="true"/> when the point holds
    /// no value at all, so the words say that plainly instead of printing a null as if it were a word.
    /// </summary>
    private PointPicture(
        ApplicationDataType output,
        string drawn,
        string words,
        bool isGap = false)
    {
        this.Output = output;
        this.Drawn = drawn;
        this.Words = words;
        this.IsGap = isGap;
    }

    public ApplicationDataType Output { get; }

    /// <summary>The drawing — or <see langword="null"/> for a picture the editor cannot draw.</summary>
    public string Drawn { get; }

    public string Words { get; }

    public bool IsGap { get; }

    /// <summary>
    /// True when the text is a bare CSS colour — nothing that could break the style declaration it is
    /// written into: `;`, `{`, `}`, `:`, quotes, angle brackets and `\` are what could.
    /// </summary>
    public static bool IsBareColor(string value)
    {
        // Whitespace-only text is never a colour. Apart from the listed characters anything
        // passes, so "red", "#fff" and "rgb(1,2,3)" all count.
        return !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(StyleBreakers) < 0;
    }

    /// <summary>
    /// Reads the picture <paramref name="handle"/> holds, or <see langword="null"/> when it holds none.
    /// <paramref name="assetPath"/> resolves the id a picture tag's value stands for; <see langword="null"/>
    /// passed for it makes the words name the picture without drawing it.
    /// </summary>
    public static PointPicture Read(
        LogicPointHandle handle,
        Func<Guid, string> assetPath,
        IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(handle);

        // A variable that is a presentation output names its own picture kind; otherwise the handle's
        // asset picture decides.
        ApplicationDataType? output = handle.Target is VariableDefinition { IsPresentationOutput: true } picture
            ? picture.OutputType
            : handle.AssetPicture;

        // A point of bad quality is read as null, which gives the gap picture rather than a stale
        // value.
        return output is { } kind ? Of(kind, handle.Good() ? handle.ReadValue() : null, assetPath, vocabulary) : null;
    }

    /// <summary>
    /// The picture a point <i>would</i> hold with this <paramref name="value"/>, or
    /// <see langword="null"/> when the kind is not a picture.
    /// </summary>
    public static PointPicture Of(
        ApplicationDataType output,
        object value,
        Func<Guid, string> assetPath,
        IStringLocalizer vocabulary)
    {
        // Only these three kinds are pictures; every other kind gets null, and callers fall back
        // to the plain value.
        if (output is not (ApplicationDataType.String or ApplicationDataType.Color or ApplicationDataType.Image))
        {
            return null;
        }

        // A null value, an empty string and whitespace all count as a gap.
        string text = value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return new PointPicture(output, null, "—", isGap: true);
        }

        return output switch
        {
            ApplicationDataType.Image => assetPath is null
                ? new PointPicture(output, null, Category(output, vocabulary))
                :
                    // An id the picture table no longer holds is a point with no picture right now,
                    // not a broken one.
                    Guid.TryParse(text, out Guid id) &&
                    assetPath(id) is { Length: > 0 } path
                        ? new PointPicture(output, path, Category(output, vocabulary))
                        : new PointPicture(output, null, "—", isGap: true),

            ApplicationDataType.String => new PointPicture(output, text, Category(output, vocabulary)),

            // A colour is drawn only when it cannot break the style it is written into.
            _ => new PointPicture(output, IsBareColor(text) ? text : null, text),
        };
    }

    /// <summary>
    /// The value a point reads, with a picture standing for its words: the words when the point holds a
    /// picture, <see langword="null"/> when it holds an empty one, and the raw value otherwise.
    /// </summary>
    public static object Reading(LogicPointHandle handle, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(handle);

        PointPicture reading = Read(handle, assetPath: null, vocabulary);
        // A gap becomes null so callers treat it as no value, not as the "—" word.
        return reading is null ? handle.ReadValue() : (reading.IsGap ? null : reading.Words);
    }

    /// <summary>The category name, with its first letter upper case when no vocabulary is given.</summary>
    private static string Category(ApplicationDataType output, IStringLocalizer vocabulary)
    {
        // Without a vocabulary the recorded name is used, with its first letter upper-cased, for
        // example "colour" becomes "Colour".
        if (vocabulary is not null)
        {
            return Shell.ValueCategoryNames.For(output, vocabulary);
        }

        string word = Shell.ValueCategoryNames.Recorded(output);
        // This assumes the recorded word is not empty; word[0] throws on an empty one.
        return string.Create(null, stackalloc char[word.Length], $"{char.ToUpperInvariant(word[0])}{word[1..]}");
    }

    /// <summary>
    /// The characters no style declaration may receive from a colour value.
    /// </summary>
    private static readonly char[] StyleBreakers = [';', '{', '}', ':', '"', '\'', '<', '>', '\\'];
}

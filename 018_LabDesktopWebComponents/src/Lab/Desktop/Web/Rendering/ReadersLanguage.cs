/*
 * Pins string lookups to the UI culture that was current when a ReadersLanguage instance was
 * built, even if the thread's UI culture has changed since. Enter switches CurrentUICulture to the
 * captured culture and returns the one it replaced, or null when no switch was needed. Leave
 * restores that culture, and Read wraps a delegate between the two. ReadersLocalizer puts the same
 * pairing around every call it passes to the underlying localizer.
 */
using System.Globalization;

using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Rendering;

internal sealed class ReadersLanguage
{
    /// <summary>
    /// Captured once, when the instance is constructed.
    /// </summary>
    public CultureInfo Culture { get; } = CultureInfo.CurrentUICulture;

    public T Read<T>(Func<T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var drawing = Enter();
        try
        {
            return read();
        }
        finally
        {
            // Runs even when the delegate throws, so the thread's own culture is never left
            // replaced.
            Leave(drawing);
        }
    }

    public CultureInfo? Enter()
    {
        var drawing = CultureInfo.CurrentUICulture;
        if (drawing.Equals(Culture))
        {
            // Null tells Leave there is nothing to restore.
            return null;
        }

        CultureInfo.CurrentUICulture = Culture;
        return drawing;
    }

    public static void Leave(CultureInfo? drawing)
    {
        if (drawing is not null)
        {
            CultureInfo.CurrentUICulture = drawing;
        }
    }
}

internal sealed class ReadersLocalizer<TArea> : IStringLocalizer<TArea>
{
    private readonly IStringLocalizer _area;
    private readonly ReadersLanguage _reader;

    public ReadersLocalizer(IStringLocalizerFactory factory, ReadersLanguage reader)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // The localizer for TArea is created once and reused for every lookup.
        _area = factory.Create(typeof(TArea));
        _reader = reader;
    }

    public LocalizedString this[string name]
    {
        get
        {
            // Only the lookup itself runs under the captured culture. The culture is restored
            // before the result comes back.
            var drawing = _reader.Enter();
            try
            {
                return _area[name];
            }
            finally
            {
                ReadersLanguage.Leave(drawing);
            }
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var drawing = _reader.Enter();
            try
            {
                return _area[name, arguments];
            }
            finally
            {
                ReadersLanguage.Leave(drawing);
            }
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => _reader.Read<IEnumerable<LocalizedString>>(() =>
        {
            // Copies the strings into a list inside Read. A lazily produced sequence would
            // otherwise be enumerated after Leave, under the other culture.
            var drawn = new List<LocalizedString>();
            drawn.AddRange(_area.GetAllStrings(includeParentCultures));
            return drawn.AsReadOnly();
        });
}

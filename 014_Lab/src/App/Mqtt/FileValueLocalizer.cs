using System.Globalization;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;

namespace App.Mqtt;

/// <summary>Localizes the display name of a file value from its form's name key.</summary>
internal static class FileValueLocalizer
{
    /// <summary>
    /// Resource keys are the form's name key with this prefix, e.g. a name key of Temp looks up
    /// FileValue_Temp.
    /// </summary>
    internal const string FileValuePrefix = "FileValue_";

    /// <summary>The localized name for the form's <c>file:nameKey</c>, formatted with its
    /// <c>file:column</c> when present; <paramref name="fallback"/> when there is no key, no
    /// localizer or no resource.</summary>
    internal static string LocalizeNameKey(JObject form, string fallback, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(form);
        var nameKey = form.Value<string>("file:nameKey");
        if (string.IsNullOrEmpty(nameKey) || text == null)
        {
            return fallback;
        }

        // The column is passed as a format argument, so a resource such as "Column {0}" with
        // column 3 gives "Column 3".
        var column = form.Value<int?>("file:column");
        var localized = column.HasValue
            ? text[FileValuePrefix + nameKey, column.Value.ToString(CultureInfo.CurrentCulture)]
            : text[FileValuePrefix + nameKey];
        // A missing resource would otherwise return the key itself, so the fallback is used
        // instead.
        if (!localized.ResourceNotFound)
        {
            return localized.Value;
        }
        return fallback;
    }
}

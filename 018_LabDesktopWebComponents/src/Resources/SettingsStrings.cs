/*
 * Gives the settings page's localized resource a type for IStringLocalizer<SettingsStrings> to
 * bind to, and lists as constants the keys the code names through nameof. The class is sealed and
 * holds only these constants.
 */
namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's SettingsStrings resource (SettingsStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class SettingsStrings
{
    /// <summary>
    /// With the standard resx-based localizer, the resource is found from this type's namespace and
    /// name. Moving or renaming the class therefore means moving or renaming SettingsStrings.resx
    /// with it.
    /// </summary>
    public const string Branding_Busy = nameof(Branding_Busy);
    public const string Branding_Choose = nameof(Branding_Choose);
    public const string Branding_ChooseHint = nameof(Branding_ChooseHint);
    public const string Branding_DarkLogoChosen = nameof(Branding_DarkLogoChosen);
    public const string Branding_DarkLogoDescription = nameof(Branding_DarkLogoDescription);
    public const string Branding_DarkLogoLabel = nameof(Branding_DarkLogoLabel);
    public const string Branding_DarkLogoRemoved = nameof(Branding_DarkLogoRemoved);
    public const string Branding_IconChosen = nameof(Branding_IconChosen);
    public const string Branding_IconDescription = nameof(Branding_IconDescription);
    public const string Branding_IconLabel = nameof(Branding_IconLabel);
    public const string Branding_IconRemoved = nameof(Branding_IconRemoved);
    public const string Branding_LogoChosen = nameof(Branding_LogoChosen);
    public const string Branding_LogoDescription = nameof(Branding_LogoDescription);
    public const string Branding_LogoLabel = nameof(Branding_LogoLabel);
    public const string Branding_LogoRemoved = nameof(Branding_LogoRemoved);
    /// <summary>
    /// Every value equals its constant's name. A rename here changes the looked-up key, and the
    /// resource entry must follow, or the key text itself is shown instead of the translation.
    /// </summary>
    public const string Branding_NameCleared = nameof(Branding_NameCleared);
    public const string Branding_NameDescription = nameof(Branding_NameDescription);
    public const string Branding_NameLabel = nameof(Branding_NameLabel);
    public const string Branding_NameNotSaved = nameof(Branding_NameNotSaved);
    public const string Branding_NameSaved = nameof(Branding_NameSaved);
    public const string Branding_NothingToRemove = nameof(Branding_NothingToRemove);
    public const string Branding_PictureNotSaved = nameof(Branding_PictureNotSaved);
    public const string Branding_Remove = nameof(Branding_Remove);
}

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace Lab.Desktop.Web.Components.Account;

/// <summary>What the account surface needs to know about standing that has gone wrong or is
/// about to: a period that is ending and not renewing, a payment now overdue, a subscription
/// that has been canceled, a station seat that is not available, a license that cannot be
/// confirmed back or has expired, or a release the purchase does not cover. One answer,
/// computed in one place, so the page and the shell show the same thing.</summary>
public sealed record AccountLicenseAttention(
    AccountLicenseAttentionKind Kind,
    DateTimeOffset? EndAt = null,
    int? CoveredYear = null)
{
    /// <summary>Quiet: nothing is wrong, so nothing is said.</summary>
    public static AccountLicenseAttention None { get; } =
        new(AccountLicenseAttentionKind.None);

    /// <summary>
    /// Every other member keys off this flag. A None attention has an empty title and description,
    /// the plain account route and no severity class.
    /// </summary>
    public bool IsVisible => Kind != AccountLicenseAttentionKind.None;

    /// <summary>A problem rather than a note about time: the shell's marker and the card's
    /// colour want to know the difference without repeating the set of kinds.</summary>
    public bool IsCritical => Kind is AccountLicenseAttentionKind.Canceled
        or AccountLicenseAttentionKind.SeatUnavailable
        or AccountLicenseAttentionKind.LicenseNotConfirmed
        or AccountLicenseAttentionKind.LicenseExpired
        or AccountLicenseAttentionKind.PerpetualNotCovered;

    /// <summary>The kinds where the license was issued but the most recent check could not
    /// confirm it back: not confirmed, or confirmed as expired.</summary>
    public bool AwaitsConfirmation => Kind is AccountLicenseAttentionKind.LicenseNotConfirmed
        or AccountLicenseAttentionKind.LicenseExpired;

    /// <summary>The card's title in the client's language; each kind keeps its own wording.</summary>
    public string Title(IStringLocalizer text) => Kind switch
    {
        AccountLicenseAttentionKind.PaymentPastDue => text["Attention_PastDue_Title"].Value,
        AccountLicenseAttentionKind.EndingSoon => text["Attention_EndingSoon_Title"].Value,
        AccountLicenseAttentionKind.EndingDateUnknown => text["Attention_EndingUnknown_Title"].Value,
        AccountLicenseAttentionKind.Canceled => text["Attention_Canceled_Title"].Value,
        AccountLicenseAttentionKind.SeatUnavailable => text["Attention_SeatUnavailable_Title"].Value,
        AccountLicenseAttentionKind.LicenseNotConfirmed => text["Attention_NotConfirmed_Title"].Value,
        AccountLicenseAttentionKind.LicenseExpired => text["Attention_ConfirmationExpired_Title"].Value,
        AccountLicenseAttentionKind.PerpetualNotCovered => text["Attention_PerpetualNotCovered_Title"].Value,
        _ => string.Empty,
    };

    /// <summary>The client's wording for this kind, in the client's language.</summary>
    public string Description(ILocalizationService localization, IStringLocalizer text) => Kind switch
    {
        AccountLicenseAttentionKind.PaymentPastDue =>
            text["Attention_PastDue_Body"],
        AccountLicenseAttentionKind.EndingSoon =>
            text["Attention_EndingSoon_Body", FormatDate(EndAt, localization, text)],
        AccountLicenseAttentionKind.EndingDateUnknown =>
            text["Attention_EndingUnknown_Body"],
        AccountLicenseAttentionKind.Canceled =>
            text["Attention_Canceled_Body"],
        AccountLicenseAttentionKind.SeatUnavailable =>
            text["Attention_SeatUnavailable_Body"],
        AccountLicenseAttentionKind.LicenseNotConfirmed =>
            text["Attention_NotConfirmed_Body"],
        AccountLicenseAttentionKind.LicenseExpired =>
            text["Attention_ConfirmationExpired_Body", FormatDate(EndAt, localization, text)],
        AccountLicenseAttentionKind.PerpetualNotCovered =>
            text["Attention_PerpetualNotCovered_Body", YearText(CoveredYear)],
        _ => string.Empty,
    };

    /// <summary>
    /// A null year gives an empty string rather than a placeholder, so the PerpetualNotCovered
    /// wording should read acceptably without a number. The invariant culture keeps 2025 from
    /// picking up group separators.
    /// </summary>
    private static string YearText(int? year) => year?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>The text a screen reader reads for this card: the title and the description
    /// together, or the page title when there is nothing to say.</summary>
    public string AccessibleName(ILocalizationService localization, IStringLocalizer text) =>
        IsVisible ? text["Attention_AccessibleName", Title(text), Description(localization, text)] : text["Page_Title"];

    /// <summary>Where following the reminder goes: the subscription section of the account page
    /// when there is something to say, the account page otherwise.</summary>
    public string TargetRoute => IsVisible ? "/account#sec-subscription" : "/account";

    /// <summary>Two scales for the same word -- a problem outranks a reminder (the shell's
    /// marker and the card's colour) -- gathered here so the mapping stays in one place.</summary>
    public string? MarkerSeverityClass => IsVisible ? (IsCritical ? "critical" : "caution") : null;

    private static string FormatDate(DateTimeOffset? value, ILocalizationService localization, IStringLocalizer text) =>
        value is { } date ? DateTimeReadout.Date(date, localization) : text["Attention_ScheduledDate"];
}

/*
 * Holds the company and provider details that fill double-bracket tokens in legal texts.
 * IsConfigured is true only when all ten values are non-blank. ApplyTo replaces each token with
 * the trimmed value, or with a "[configure Legal:…]" marker that names the missing setting, so an
 * unconfigured field stays visible in the rendered text.
 */
using System;

namespace Lab.Desktop.Application.Legal;

public sealed class DesktopLegalOptions
{
    public string CompanyLegalName { get; set; } = "";

    public string CompanyRegistration { get; set; } = "";

    public string CompanyAddress { get; set; } = "";

    public string ContactEmail { get; set; } = "";

    public string HostingProvider { get; set; } = "";

    public string EmailProvider { get; set; } = "";

    public string ProcessingCountries { get; set; } = "";

    public string EuRepresentative { get; set; } = "";

    public string UkRepresentative { get; set; } = "";

    public string ChinaRepresentative { get; set; } = "";

    /// <summary>
    /// A single blank or whitespace-only field makes the whole set unconfigured, even though
    /// ApplyTo still renders the filled fields.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(CompanyLegalName)
        && !string.IsNullOrWhiteSpace(CompanyRegistration)
        && !string.IsNullOrWhiteSpace(CompanyAddress)
        && !string.IsNullOrWhiteSpace(ContactEmail)
        && !string.IsNullOrWhiteSpace(HostingProvider)
        && !string.IsNullOrWhiteSpace(EmailProvider)
        && !string.IsNullOrWhiteSpace(ProcessingCountries)
        && !string.IsNullOrWhiteSpace(EuRepresentative)
        && !string.IsNullOrWhiteSpace(UkRepresentative)
        && !string.IsNullOrWhiteSpace(ChinaRepresentative);

    /// <summary>
    /// Tokens are matched ordinally and case-sensitively; any other bracketed text, or a token
    /// spelled differently, is left unchanged.
    /// </summary>
    public string ApplyTo(string text) =>
        text
            .Replace("[[COMPANY-LEGAL-NAME]]", OrPlaceholder(CompanyLegalName, "Legal:CompanyLegalName"), StringComparison.Ordinal)
            .Replace("[[COMPANY-REGISTRATION]]", OrPlaceholder(CompanyRegistration, "Legal:CompanyRegistration"), StringComparison.Ordinal)
            .Replace("[[COMPANY-ADDRESS]]", OrPlaceholder(CompanyAddress, "Legal:CompanyAddress"), StringComparison.Ordinal)
            .Replace("[[LEGAL-CONTACT-EMAIL]]", OrPlaceholder(ContactEmail, "Legal:ContactEmail"), StringComparison.Ordinal)
            .Replace("[[HOSTING-PROVIDER]]", OrPlaceholder(HostingProvider, "Legal:HostingProvider"), StringComparison.Ordinal)
            .Replace("[[EMAIL-PROVIDER]]", OrPlaceholder(EmailProvider, "Legal:EmailProvider"), StringComparison.Ordinal)
            .Replace("[[PROCESSING-COUNTRIES]]", OrPlaceholder(ProcessingCountries, "Legal:ProcessingCountries"), StringComparison.Ordinal)
            .Replace("[[EU-REPRESENTATIVE]]", OrPlaceholder(EuRepresentative, "Legal:EuRepresentative"), StringComparison.Ordinal)
            .Replace("[[UK-REPRESENTATIVE]]", OrPlaceholder(UkRepresentative, "Legal:UkRepresentative"), StringComparison.Ordinal)
            .Replace("[[CHINA-REPRESENTATIVE]]", OrPlaceholder(ChinaRepresentative, "Legal:ChinaRepresentative"), StringComparison.Ordinal);

    /// <summary>
    /// For example, "  Example Ltd  " becomes "Example Ltd", and a blank ContactEmail becomes
    /// "[configure Legal:ContactEmail]".
    /// </summary>
    private static string OrPlaceholder(string value, string settingKey)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : "[configure " + settingKey + "]";
    }
}

using System.Globalization;

using Lab.Desktop.Web.Rendering;
using Lab.Desktop.Application.Services.Settings;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Lets each visitor read the interface in a language of their own, and remembers a language asked for
/// by link for the rest of the visit.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why it is remembered:</b> <c>lang</c> on an address chooses the language for that request only.
/// Writing it to a cookie keeps it for every later request of the same visit.
/// </para>
/// <para>
/// <b>The cookie holds nothing but the language code.</b>
/// </para>
/// </remarks>
public static class VisitorLanguage
{
    /// <summary>The query parameter that names a language on an address.</summary>
    public const string QueryKey = "lang";

    /// <summary>The cookie the visit's language is remembered under.</summary>
    public const string CookieName = "fentatia-ui-language";

    /// <summary>
    /// Whether <paramref name="options"/> ask for an interface that answers in the reader's own language.
    /// </summary>
    /// <remarks>
    /// Only a visitor showcase does; otherwise the culture is left exactly as the host names it.
    /// </remarks>
    public static bool FollowsTheReader(WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return options.IsVisitorShowcase;
    }

    /// <summary>
    /// Registers the services that give each reader their own language.
    /// </summary>
    public static void AddVisitorLanguage(this Microsoft.Extensions.DependencyInjection.IServiceCollection container, WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(container);

        // With no showcase neither the reader's language nor the replaced localizer is registered,
        // so the host's culture stands.
        if (!FollowsTheReader(options))
        {
            return;
        }

        container.AddScoped<ReadersLanguage>();
        // This open generic registration is added after any earlier one, so resolving
        // IStringLocalizer<T> gets ReadersLocalizer<T>.
        container.AddTransient(typeof(Microsoft.Extensions.Localization.IStringLocalizer<>), typeof(ReadersLocalizer<>));
    }

    /// <summary>
    /// Reads the language of each request, and remembers one asked for by link for the rest of the visit.
    /// </summary>
    public static void UseVisitorLanguage(this IApplicationBuilder app, WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(app);

        if (!FollowsTheReader(options))
        {
            return;
        }

        // Order matters: Vary and the cookie are written before the localization middleware runs,
        // while the response has not started.
        app.Use(SayTheAnswerIsThisReadersOwn);
        app.Use(RememberTheLinksLanguage);
        app.UseRequestLocalization(RequestLocalization());
    }

    /// <summary>
    /// The visitor's language, in the order it is asked for.
    /// </summary>
    /// <remarks>
    /// <b>The link's language beats the visit's:</b> a language named on the address wins over the
    /// cookie, the cookie over the browser's <c>Accept-Language</c>, and English is the last resort.
    /// </remarks>
    public static string ForVisitor(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each source must name a shipped language; an unknown query value falls through to the
        // cookie rather than being taken as given.
        return Shipped(request.Query[QueryKey])
            ?? Shipped(request.Cookies[CookieName])
            ?? Asked(request)
            ?? "en";
    }

    /// <summary>
    /// The host's own culture formats values; only the interface language follows the request.
    /// </summary>
    public static RequestLocalizationOptions RequestLocalization()
    {
        CultureInfo host = CultureInfo.CurrentCulture;

        RequestLocalizationOptions answer = new()
        {
            DefaultRequestCulture = new(host, Read("en") ?? host),
            SupportedCultures = [host],
            SupportedUICultures = InterfaceLanguages.Supported.Select(Read).OfType<CultureInfo>().ToList(),
            ApplyCurrentCultureToResponseHeaders = true,
        };

        // Clearing the default providers leaves only ours, so the standard query or cookie culture
        // names cannot override the host's formatting culture.
        answer.RequestCultureProviders.Clear();
        answer.AddInitialRequestCultureProvider(new VisitorLanguageProvider(host));
        return answer;
    }

    /// <summary>
    /// The answer can differ by what the request carries, so no cache upstream may reuse one it got for
    /// another asker.
    /// </summary>
    private static Task SayTheAnswerIsThisReadersOwn(Microsoft.AspNetCore.Http.HttpContext context, Microsoft.AspNetCore.Http.RequestDelegate next)
    {
        // Without Vary a shared cache could hand one reader's language to another who asked
        // differently.
        context.Response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.Vary, $"{Microsoft.Net.Http.Headers.HeaderNames.AcceptLanguage}, {Microsoft.Net.Http.Headers.HeaderNames.Cookie}");
        return next(context);
    }

    /// <summary>
    /// Only a name the shipped languages contain ever reaches the cookie, so nothing else can be set by
    /// following a link.
    /// </summary>
    private static Task RememberTheLinksLanguage(Microsoft.AspNetCore.Http.HttpContext context, Microsoft.AspNetCore.Http.RequestDelegate next)
    {
        string? asked = Shipped(context.Request.Query[QueryKey]);

        // The cookie is only rewritten when it differs, so repeated visits with the same link do
        // not send Set-Cookie each time.
        if (asked is not null && !string.Equals(context.Request.Cookies[CookieName], asked, StringComparison.Ordinal))
        {
            context.Response.Cookies.Append(CookieName, asked, new()
            {
                HttpOnly = true,
                IsEssential = true,
                Path = "/",
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
            });
        }

        return next(context);
    }

    /// <summary>
    /// The reader's own order through the languages this build has words for: exactly, then by their
    /// base language.
    /// </summary>
    private static string? Asked(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        // A quality of zero means "not acceptable" and is skipped; an entry without quality counts
        // as 1. OrderByDescending is stable, so equal weights keep header order.
        foreach (Microsoft.Net.Http.Headers.StringWithQualityHeaderValue asked in request.GetTypedHeaders().AcceptLanguage.Where(probe => probe.Quality is not 0).OrderByDescending(probe => probe.Quality ?? 1))
        {
            string tag = asked.Value.Value;

            if (Shipped(tag) is { } exact)
            {
                return exact;
            }

            // Example: "de-AT" with only "de-DE" shipped matches through the shared base "de",
            // before any later, lower-weighted entry is tried.
            if (Tongue(tag) is { } tongue)
            {
                return tongue;
            }
        }

        return null;
    }

    private static string? Shipped(string? code) =>
        string.IsNullOrWhiteSpace(code)
            ? null
            : InterfaceLanguages.Supported.FirstOrDefault(language => string.Equals(language, code.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string? Tongue(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // A wildcard "*" has no base shipped and so matches nothing, falling on to English.
        string tongue = code.Trim().Split('-')[0];

        return InterfaceLanguages.Supported.FirstOrDefault(language =>
            string.Equals(language.Split('-')[0], tongue, StringComparison.OrdinalIgnoreCase));
    }

    private static CultureInfo? Read(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}

/// <summary>
/// Gives every request the station's culture, and the visitor's own language for the interface.
/// </summary>
internal sealed class VisitorLanguageProvider(CultureInfo station) : Microsoft.AspNetCore.Localization.RequestCultureProvider
{
    public override Task<Microsoft.AspNetCore.Localization.ProviderCultureResult?> DetermineProviderCultureResult(Microsoft.AspNetCore.Http.HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // The station's culture name is sent every time, so the supported list of that one culture
        // always matches it.
        return Task.FromResult<Microsoft.AspNetCore.Localization.ProviderCultureResult?>(new(station.Name, VisitorLanguage.ForVisitor(httpContext.Request)));
    }
}

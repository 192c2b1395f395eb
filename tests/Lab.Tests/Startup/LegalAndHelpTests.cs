/*
 * Checks texts the station ships. The legal documents load for a language that has none of its
 * own. Every route in the web assembly maps to a help article present in the installed help
 * bundle. The app host's help library finds and reads the connector article.
 */
using System.Reflection;
using Lab.Desktop.Application.Legal;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Startup;

/// <summary>The texts the station ships: its terms and privacy notice, and the help each screen opens.</summary>
public class LegalAndHelpTests
{
    [Theory]
    [InlineData(DesktopLegalVersions.TermsSlug, "Terms of use")]
    [InlineData(DesktopLegalVersions.PrivacySlug, "Privacy notice")]
    public void The_terms_and_the_privacy_notice_can_be_read(string slug, string heading)
    {
        // A language without its own text reads the English one.
        Assert.StartsWith(heading, DesktopLegalDocuments.LoadPlainText(slug, "de-DE"));
    }

    [Fact]
    public void Every_routed_screen_opens_an_installed_article_which_the_library_finds_and_reads()
    {
        // The bundle is located under the embedded web host's static root; its diagnostic explains
        // a failed install.
        var bundle = HelpBundle.ForInstallation(EmbeddedWebHost.StaticRoot);
        Assert.True(bundle.IsInstalled, bundle.Diagnostic);
        // Collects every route template declared on any type in the web components assembly.
        var routes = typeof(AppShell).Assembly.GetTypes()
            .SelectMany(type => type.GetCustomAttributes<RouteAttribute>()).Select(route => route.Template).ToList();
        Assert.NotEmpty(routes);
        foreach (var route in routes)
        {
            // A route with no topic of its own opens the Home article, which must then exist.
            var topic = HelpTopics.For(route, null) ?? HelpTopics.Home;
            Assert.True(File.Exists(Path.Combine(bundle.ArticlesPath, topic.FileName)), $"{route}: {topic.FileName}");
        }

        // Builds the full application host so the help library is resolved as the program wires
        // it.
        using var host = ProgramStartCollection.BuildAppHost();
        var library = host.Services.GetRequiredService<IHelpLibrary>();
        // The top search hit for "connector" is the connector article, whose title reads back as
        // Connector.
        Assert.Equal("connector", library.Search("connector").Articles[0].Slug);
        Assert.Equal("Connector", library.Read("connector.html").Article?.Title);
    }
}

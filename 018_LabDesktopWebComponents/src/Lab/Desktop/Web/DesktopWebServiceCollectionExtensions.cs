using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Web;

/// <summary>The web UI's registration in the station's container.</summary>
public static class DesktopWebServiceCollectionExtensions
{
    /// <summary>
    /// Registers the embedded web host (one per station; it takes every station service the pages
    /// need from the container, the optional ones only where the station registered them) and the
    /// localization the pages' strings and the shell's own web strings are read through, and the
    /// installation's help library agents search and read.
    /// </summary>
    public static IServiceCollection AddDesktopWeb(this IServiceCollection services)
    {
        services.AddLocalization();
        services.AddSingleton<EmbeddedWebHost>();
        services.AddSingleton<IHelpLibrary>(_ => HelpLibrary.ForInstallation());
        return services;
    }
}

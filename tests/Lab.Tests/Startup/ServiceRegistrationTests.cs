/*
 * Starts the station host and resolves every singleton registered for a Lab.* service type, plus
 * every hosted service, collecting each failure with its innermost message. It also checks that
 * more than 100 such types were found, so a change that stops registration cannot pass unnoticed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lab.Tests.Startup;

/// <summary>The program's composition root: everything it registers can be built.</summary>
public class ServiceRegistrationTests
{
    [Fact]
    public async Task Every_station_singleton_and_hosted_service_resolves_from_the_programs_registration()
    {
        await using var station = await StationHost.StartAsync();
        var failures = new List<string>();
        // Open generic service types are skipped because they cannot be resolved without type
        // arguments. Distinct resolves a type registered several times only once.
        var types = station.Registered
            .Where(descriptor => descriptor.Lifetime == ServiceLifetime.Singleton
                                 && !descriptor.ServiceType.IsGenericTypeDefinition
                                 && (descriptor.ServiceType.Assembly.GetName().Name!.StartsWith("Lab.", StringComparison.Ordinal)
                                     || descriptor.ServiceType == typeof(IHostedService)))
            .Select(descriptor => descriptor.ServiceType)
            .Distinct()
            .ToList();

        foreach (var type in types)
        {
            try
            {
                // GetServices builds every registration of the type, so a bad second registration
                // is caught too.
                Assert.All(station.Services.GetServices(type), Assert.NotNull);
            }
            catch (Exception exception)
            {
                // GetBaseException reaches the innermost failure, usually the constructor that
                // threw.
                failures.Add($"{type.FullName}: {exception.GetBaseException().Message}");
            }
        }

        Assert.True(types.Count > 100, $"only {types.Count} station services were registered");
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }
}

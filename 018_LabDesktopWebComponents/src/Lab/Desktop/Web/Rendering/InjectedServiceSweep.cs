/*
 * Checks whether a service provider can supply every service that this assembly's components
 * request through [Inject] properties. Discover reflects over the assembly once, on first use, and
 * lists each concrete component's injected properties, including those declared on its base
 * classes. Unresolvable then asks the provider for each distinct service type and reports every
 * type that comes back null or throws.
 */
using System.Reflection;

using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Rendering;

internal static class InjectedServiceSweep
{
    internal sealed record RequiredInjection(Type Component, string Property, Type Service);

    internal sealed record UnresolvedInjection(Type Service, Exception? Failure);

    /// <summary>
    /// The discovery is computed on first access and reused for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<RequiredInjection>> Cache = new(Discover);

    public static IReadOnlyList<RequiredInjection> RequiredInjections => Cache.Value;

    public static IReadOnlyList<UnresolvedInjection> Unresolvable(IServiceProvider services)
    {
        var refused = new List<UnresolvedInjection>();
        // Distinct makes sure a service that many components inject is resolved and reported only
        // once.
        foreach (var service in RequiredInjections.Select(injection => injection.Service).Distinct())
        {
            try
            {
                if (services.GetService(service) is null)
                {
                    refused.Add(new UnresolvedInjection(service, null));
                }
            }
            catch (Exception failure)
            {
                // A throwing resolution is recorded with its exception, and the loop goes on to
                // the remaining services.
                refused.Add(new UnresolvedInjection(service, failure));
            }
        }

        return refused;
    }

    private static IReadOnlyList<RequiredInjection> Discover()
    {
        var composed = new List<RequiredInjection>();
        foreach (var component in typeof(InjectedServiceSweep).Assembly.GetTypes())
        {
            // Abstract types are skipped, but their injected properties are still found by walking
            // up from each concrete subclass.
            if (component.IsAbstract || !typeof(IComponent).IsAssignableFrom(component))
            {
                continue;
            }

            // Walks the base types because DeclaredOnly returns only the properties a type
            // declares itself; private injected properties on a base class would be missed
            // otherwise. Each entry is recorded under the concrete component, so a base shared by
            // two components yields two entries.
            for (var type = component; type is not null && type != typeof(object); type = type.BaseType)
            {
                var declared = type.GetProperties(
                    System.Reflection.BindingFlags.DeclaredOnly
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                foreach (var property in declared)
                {
                    if (property.GetCustomAttribute<InjectAttribute>() is not null)
                    {
                        composed.Add(new RequiredInjection(component, property.Name, property.PropertyType));
                    }
                }
            }
        }

        return composed;
    }
}

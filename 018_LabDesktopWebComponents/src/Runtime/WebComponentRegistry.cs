using System.Collections.Concurrent;
using System.Reflection;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// Which view draws a component's view model on the web canvas: the view built on
/// <see cref="ComponentViewBase{TViewModel}"/> for the view model's own type, else for its nearest
/// base type that has one; a view model no view draws gets <see cref="UnsupportedView"/>.
/// </summary>
internal static class WebComponentRegistry
{
    private static readonly IReadOnlyDictionary<Type, Type> Views = Scan();
    private static readonly ConcurrentDictionary<Type, Type> Resolved = new();

    public static Type ViewType(ComponentViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        return Resolved.GetOrAdd(vm.GetType(), static type =>
        {
            for (var current = type; current is not null && current != typeof(ComponentViewModel); current = current.BaseType)
            {
                if (Views.TryGetValue(current, out var view)) return view;
            }
            return typeof(UnsupportedView);
        });
    }

    private static Dictionary<Type, Type> Scan()
    {
        var views = new Dictionary<Type, Type>();
        foreach (var type in typeof(WebComponentRegistry).Assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsGenericTypeDefinition || type == typeof(UnsupportedView)) continue;
            for (var current = type.BaseType; current is not null; current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(ComponentViewBase<>))
                {
                    views.TryAdd(current.GetGenericArguments()[0], type);
                    break;
                }
            }
        }
        return views;
    }
}

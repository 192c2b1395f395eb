namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using System.Collections;
using System.Reflection;

/// <summary>
/// Completes nested property groups that were left null, filling each from a freshly constructed
/// instance of the bag's type, and removes null elements from the lists it walks.
/// </summary>
internal static class PropertyBagNulls
{
    private const int MaxDepth = 8;

    /// <summary>
    /// Value-type bags are skipped because setting properties on a boxed copy would not reach the
    /// caller's value.
    /// </summary>
    public static void Restore(object bag)
    {
        ArgumentNullException.ThrowIfNull(bag);
        if (bag.GetType().IsClass)
        {
            Walk(bag, 0);
        }
    }

    private static void Walk(object bag, int depth)
    {
        // Caps recursion so cyclic or very deep graphs end; deeper groups are left as they are.
        if (depth > MaxDepth)
        {
            return;
        }

        var bagType = bag.GetType();
        object? template = null;
        var templateKnown = false;

        foreach (var property in bagType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Value types cannot be null, and indexers and one-way properties cannot be read and
            // restored as a group.
            if (
                !property.CanRead
                || !property.CanWrite
                || property.PropertyType.IsValueType
                || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            object? value = property.GetValue(bag);

            if (value is null)
            {
                // the template is built once per bag, and only when a property needs it.
                if (!templateKnown)
                {
                    template = TryCreate(bagType);
                    templateKnown = true;
                }

                // A null the default instance also leaves null stays null, and a type without a
                // parameterless constructor gets no fallback.
                var fallback = template is null ? null : property.GetValue(template);
                if (fallback is not null)
                {
                    // The restored group is the template's own instance, not a copy, and is not
                    // walked further on this pass.
                    property.SetValue(bag, fallback);
                }
            }
            else
            {
                Descend(value, depth);
            }
        }
    }

    /// <summary>
    /// Walks into a nested bag, or into the bags a list holds. Strings and dictionaries are left alone.
    /// </summary>
    private static void Descend(object value, int depth)
    {
        switch (value)
        {
            case string or IDictionary:
                return;
            case IList list:
                // null elements are removed where the list allows it.
                if (!list.IsReadOnly && !list.IsFixedSize)
                {
                    // Removal runs backwards so earlier indices stay valid.
                    for (var i = list.Count - 1; i >= 0; i--)
                    {
                        if (list[i] is null)
                        {
                            list.RemoveAt(i);
                        }
                    }
                }

                foreach (var element in list)
                {
                    if (element is not null && IsBag(element.GetType()))
                    {
                        Walk(element, depth + 1);
                    }
                }

                return;
            default:
                if (IsBag(value.GetType()))
                {
                    Walk(value, depth + 1);
                }

                return;
        }
    }

    /// <summary>Only the program's own classes are walked.</summary>
    private static bool IsBag(Type? type) =>
        type is { IsClass: true }
        && type.Assembly.GetName().Name?.StartsWith("Lab.", StringComparison.Ordinal) == true;

    private static object? TryCreate(Type type)
    {
        if (type.GetConstructor(Type.EmptyTypes) is null)
        {
            return null;
        }

        try
        {
            // Only construction failures yield null; other exceptions propagate to the caller.
            return Activator.CreateInstance(type);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MemberAccessException)
        {
            return null;
        }
    }
}

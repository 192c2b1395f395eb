using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The Driver catalog's group names, generated from its enum's values.</summary>
/// <remarks>
/// One name per value, looked up in the resource set by the value's name.
/// </remarks>
public static class DriverCategories
{
	/// <summary>The category's name, from the resource set.</summary>
	public static string Name(DriverCategory category, IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// The key is built from the enum value's name, so renaming a value needs a matching
		// resource key.
		return text[$"DriverCategory_{category}"];
	}

	/// <summary>The items in the dialog's order: by category, then in the order they are given.</summary>
	/// <remarks>
	/// <c>OrderBy</c> is stable, so items of one category keep their order.
	/// </remarks>
	public static IReadOnlyList<T> InOrder<T>(IEnumerable<T> drivers, Func<T, Driver> driverOf)
	{
		ArgumentNullException.ThrowIfNull(drivers);
		ArgumentNullException.ThrowIfNull(driverOf);
		// The result is materialized at once, so driverOf runs here, once per item.
		return [.. drivers.OrderBy(item => driverOf(item).Category)];
	}
}

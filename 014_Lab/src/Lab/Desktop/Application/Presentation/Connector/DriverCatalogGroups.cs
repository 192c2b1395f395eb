using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The grouping of the Driver catalog, kept apart from the view.</summary>
/// <remarks>
/// Drivers already added to the station form a group of their own; every other driver
/// is grouped by its <see cref="DriverCategory"/>.
/// </remarks>
public static class DriverCatalogGroups
{
	/// <summary>The group's name, from the resource set.</summary>
	public static string Name(DriverGroupNode driver, IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(driver);
		ArgumentNullException.ThrowIfNull(text);
		return driver.IsAdded
			? text["DriverCatalog_OnThisStation"]
			: DriverCategories.Name(driver.Driver.Category, text);
	}

	/// <summary>Where the group sits in the tree.</summary>
	/// <remarks>The station's own group sits first, before every category.</remarks>
	public static int Order(DriverGroupNode driver)
	{
		ArgumentNullException.ThrowIfNull(driver);
		// -1 puts the station's own group before every category, as long as no category value is
		// negative.
		return driver.IsAdded ? OnThisStationOrder : (int)driver.Driver.Category;
	}

	/// <summary>
	/// Must stay below every DriverCategory value for the station's group to come first.
	/// </summary>
	private const int OnThisStationOrder = -1;
}

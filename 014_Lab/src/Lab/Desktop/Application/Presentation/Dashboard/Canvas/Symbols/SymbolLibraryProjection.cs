/*
 * Builds the symbol library: system symbols in catalog order, then the user's Symbol assets sorted
 * by name ignoring case. With no asset service only the system list is returned. Cancellation
 * propagates to the caller; any other failure while reading or parsing user assets is logged as a
 * warning and yields the system list with UserLibraryUnavailable set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public static class SymbolLibraryProjection
{
    public static async Task<SymbolLibrarySnapshot> LoadAsync(
        IUserAssetService? assets,
        CancellationToken cancellationToken = default)
    {
        var items = new List<SymbolCatalogItem>(SystemSymbolCatalog.All.Count + 8);
        items.AddRange(SystemSymbolCatalog.All.Select(SystemSymbolCatalog.ToCatalogItem));
        if (assets is null)
        {
            return new SymbolLibrarySnapshot { Items = items };
        }

        // User items are gathered here and join items only after every asset has parsed, so one
        // failing asset drops all user symbols, not just the ones after it.
        var mine = new List<SymbolCatalogItem>();
        try
        {
            foreach (var asset in (await assets.GetAllAsync(cancellationToken))
                     .Where(asset => asset.Kind == UserAssetKind.Symbol)
                     .OrderBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase))
            {
                mine.Add(SymbolComponentViewModel.ToCatalogItem(
                    asset.Id, asset.Name, SymbolAssetDefinition.Parse(asset.Value)));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Diagnostics.AppLog.For(Domain.Components.Communication.Primitives.LogSource.Logic)
                .Warning(
                    exception,
                    "Symbol library: the operator's own symbols could not be read; only the system pack is listed");
            return new SymbolLibrarySnapshot { Items = items, UserLibraryUnavailable = true };
        }

        items.AddRange(mine);
        return new SymbolLibrarySnapshot { Items = items };
    }
}

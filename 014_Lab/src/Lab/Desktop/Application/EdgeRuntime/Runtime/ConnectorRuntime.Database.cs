using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Opc.Ua.Edge.Translator.Interfaces;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    private const string TablesOperation = "Database row";

    /// <summary>
    /// The tables a database device offers right now. A driver failure is logged and
    /// returned as a refusal.
    /// </summary>
    public async Task<DatabaseTableList> ListAssetTablesAsync(string assetName, CancellationToken cancellationToken)
    {
        if (TableAssetOf(assetName, out var specification) is not { } tables)
        {
            return DatabaseTableList.Refused(TableAssetRefusal(assetName));
        }

        try
        {
            using var scope = TableScope(assetName, specification);
            return await tables.ListTablesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return DatabaseTableList.Refused(TableFailure(assetName, specification, exception));
        }
    }

    /// <summary>
    /// Describes one table of a database device.
    /// </summary>
    public async Task<DatabaseTableDescription> DescribeAssetTableAsync(
        string assetName,
        string table,
        CancellationToken cancellationToken)
    {
        if (TableAssetOf(assetName, out var specification) is not { } tables)
        {
            return DatabaseTableDescription.Refused(TableAssetRefusal(assetName));
        }

        try
        {
            using var scope = TableScope(assetName, specification);
            return await tables.DescribeTableAsync(table, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return DatabaseTableDescription.Refused(TableFailure(assetName, specification, exception));
        }
    }

    /// <summary>
    /// Inserts one row into a table of a database device. The row enters the
    /// device's delivery queue behind its earlier writes and commands, and the
    /// answer comes once the row has been delivered.
    /// </summary>
    public Task<DatabaseRowAnswer> InsertAssetRowAsync(
        string assetName,
        string table,
        IReadOnlyList<DatabaseRowValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (string.IsNullOrEmpty(assetName))
        {
            return Task.FromResult(DatabaseRowAnswer.Refused("No device was named."));
        }

        if (Volatile.Read(ref _deliveryShutdown) != 0)
        {
            return Task.FromResult(DatabaseRowAnswer.Refused(DeliveryHostGoneCause));
        }

        return DeliveryQueue(assetName).EnqueueRowAsync(assetName, table, values);
    }

    /// <summary>
    /// The actual delivery of a queued row.
    /// </summary>
    private DatabaseRowAnswer InsertRowCore(
        string assetName,
        string table,
        IReadOnlyList<DatabaseRowValue> values)
    {
        if (TableAssetOf(assetName, out var specification) is not { } tables)
        {
            return DatabaseRowAnswer.Refused(TableAssetRefusal(assetName));
        }

        try
        {
            using var scope = TableScope(assetName, specification);
            // Runs on the device's delivery thread and blocks it until the insert ends.
            return Complete(tables.InsertRowAsync(table, values, CancellationToken.None));
        }
        catch (Exception exception)
        {
            return DatabaseRowAnswer.Refused(TableFailure(assetName, specification, exception));
        }
    }

    /// <summary>
    /// The driver of an asset that can currently serve tables, and its connection
    /// specification for logging; <c>null</c> when the asset is not onboarded,
    /// disconnected, or has no tables to offer.
    /// </summary>
    private IDatabaseTableAsset? TableAssetOf(
        string assetName,
        out AssetConnectionSpecification? specification)
    {
        specification = null;
        if (string.IsNullOrEmpty(assetName))
        {
            return null;
        }

        ReadAssetContext(assetName, out var asset, out specification);
        // A disconnected table asset answers as if it had no tables; TableAssetRefusal tells the
        // cases apart.
        return asset is IDatabaseTableAsset tables && asset.IsConnected ? tables : null;
    }

    private string TableAssetRefusal(string assetName)
    {
        if (string.IsNullOrEmpty(assetName))
        {
            return "No device was named.";
        }

        ReadAssetContext(assetName, out var asset, out _);
        return asset is null
            ? "This device is not onboarded in the running station."
            : asset is not IDatabaseTableAsset
                ? "This device's driver keeps no database tables."
                : "This device is not connected to its database, so nothing was sent to it.";
    }

    /// <summary>
    /// Logs a driver failure on a table request; the refusal returned to the caller
    /// says only that the driver failed.
    /// </summary>
    private static string TableFailure(
        string assetName,
        AssetConnectionSpecification? specification,
        Exception exception)
    {
        RuntimeLog(specification).ForContext("Device", assetName)
            .ForContext("Operation", TablesOperation)
            .Error("The database driver failed on a table request of {AssetId}. {Error}", assetName, RedactDiagnostic(specification, exception.ToString()));
        return "The driver failed while speaking to the database. The journal carries the reason.";
    }

    private static IDisposable TableScope(string assetName, AssetConnectionSpecification? specification) =>
        new CompositeScope(
            LogContext.PushProperty("Area", LogSource.Connector.ToString()),
            LogContext.PushProperty("Component", specification?.Component ?? RuntimeComponent),
            LogContext.PushProperty("Device", assetName),
            LogContext.PushProperty("Operation", TablesOperation));
}

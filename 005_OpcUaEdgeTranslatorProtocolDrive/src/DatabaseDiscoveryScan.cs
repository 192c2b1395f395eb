/*
 * Builds a read-only discovery candidate for a database device. It opens the device's database
 * with writes off, reads the catalog of the tables the plan selects, and turns each usable column
 * into a property of a WoT Thing Description whose form carries the tag address. The connection is
 * closed before any property is built, so only the catalog's in-memory columns are walked.
 * Progress is reported at the start, when the scan is cut short, and at the end with the count and
 * any refusals.
 */
using System.Data.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Reads the tables a discovery plan selects off the database its device dials and offers one read-only point per
    /// column: the newest row by the table's first date column where it has one, otherwise the row its key names
    /// (the key's value is left for the person to type). A column whose type no tag carries is turned away.
    /// </summary>
    internal static class DatabaseDiscoveryScan
    {
        /// <summary>
        /// Returns the description together with the refusals; a null progress simply reports
        /// nothing.
        /// </summary>
        public static async Task<DatabaseScanCandidate> ScanAsync(DatabaseDiscoveryPlan plan,
                                                                 IProgress<DiscoveryProgress>? progress,
                                                                 CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(plan);

            // The endpoint kind picks the dialect that opens the connection, names the tables and
            // reads the catalog.
            DatabaseDialect dialect = DatabaseDialect.For(plan.Endpoint.Kind);
            progress?.Report(new DiscoveryProgress(0, null, null, null,
                new DiscoveryStep(DiscoveryStepKind.DatabaseReading, plan.DeviceName)));

            DatabaseCatalog catalog;
            // A null user name or password is passed on as an empty string.
            await using (DbConnection connection = await dialect
                             .OpenAsync(plan.Endpoint, plan.UserName ?? string.Empty, plan.Password ?? string.Empty,
                                        writes: false, cancellationToken)
                             .ConfigureAwait(false))
            {
                catalog = await dialect.ReadCatalogAsync(connection, plan, cancellationToken).ConfigureAwait(false);
            }

            // The flag starts true when the catalog itself was clipped, so the limit step is
            // reported even if the cap below is never hit.
            bool limited = catalog.Clipped;
            // Keys are the dialect's table name plus the column, compared ordinally; TryAdd keeps
            // the first property when two keys collide.
            var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
            int unknown = 0;
            // Columns are grouped per table and taken in ordinal order, so the key and date
            // columns chosen are the first such columns in that order.
            foreach (IGrouping<(string Schema, string Table), DatabaseCatalogColumn> table in catalog.Columns
                         .GroupBy(column => (column.Schema, column.Table)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string tableName = dialect.TableField(table.Key.Schema, table.Key.Table);
                List<DatabaseCatalogColumn> columns = [.. table.OrderBy(column => column.Ordinal)];
                DatabaseCatalogColumn? key = columns.FirstOrDefault(column => column.IsKey);
                // A key column never serves as the date column. Example: for columns Id (key),
                // Stamp (a date), Temp, and Note whose type maps to nothing, Id and Stamp are
                // skipped, Temp becomes a property read from the newest row by Stamp, and Note
                // adds one to the unknown count.
                DatabaseCatalogColumn? date = columns.FirstOrDefault(column => !column.IsKey &&
                    DatabaseValues.TypeOfColumn(plan.Endpoint.Kind, column.Type, column.OdbcType) == OpcUaDataType.DateTime);

                foreach (DatabaseCatalogColumn column in columns)
                {
                    // The column the row is picked by is no value of the row.
                    if (ReferenceEquals(column, key) || ReferenceEquals(column, date))
                        continue;

                    // The suggestions stop at the most values a scan offers.
                    if (properties.Count >= DatabaseDiscoveryOptions.MaximumValues)
                    {
                        // The break leaves only this table. Each later table breaks at its first
                        // value column too, so the count never exceeds the maximum, and columns
                        // past the cap are neither offered nor counted as unknown.
                        limited = true;
                        break;
                    }

                    // A column type that this endpoint kind cannot map is counted towards one
                    // refusal instead of being offered.
                    if (DatabaseValues.TypeOfColumn(plan.Endpoint.Kind, column.Type, column.OdbcType) is not { } type)
                    {
                        unknown++;
                        continue;
                    }

                    // With a date column the tag reads the newest row by that column. Without one,
                    // it names the key column and leaves the key's value unset; for a table with
                    // neither, the key column is null.
                    var tag = new Tag
                    {
                        Name = column.Column,
                        AccessType = TagAccessType.ReadOnly,
                        DatabaseSource = DatabaseTagSource.Fields,
                        DatabaseRow = date is null ? DatabaseRowSelector.Key : DatabaseRowSelector.Newest,
                        DatabaseTable = tableName,
                        Address = column.Column,
                        DatabaseDateColumn = date?.Column,
                        DatabaseKeyColumn = date is null ? key?.Column : null,
                    };
                    // The href is built from a device created just for this call, which carries
                    // only the plan's name and the Database driver kind.
                    string href = DatabaseTagAddress.BuildHref(new Device { Name = plan.DeviceName, DriverKind = DriverKind.Database }, tag);
                    properties.TryAdd($"{tableName}.{column.Column}", new Property
                    {
                        Title = $"{tableName}.{column.Column}",
                        Type = WotTypeMap.WotType(type) switch
                        {
                            "boolean" => TypeEnum.Boolean,
                            "integer" => TypeEnum.Integer,
                            "string" => TypeEnum.String,
                            _ => TypeEnum.Number
                        },
                        ReadOnly = true,
                        Observable = true,
                        Forms = [JObject.FromObject(new { href, type = WotTypeMap.XsdType(type), dataType = type.ToString() })]
                    });
                }
            }

            if (limited)
            {
                progress?.Report(new DiscoveryProgress(0, null, null, null,
                    new DiscoveryStep(DiscoveryStepKind.DatabaseScanLimited, plan.DeviceName)));
            }

            // All unknown columns collapse into one refusal that carries their count and names no
            // column.
            IReadOnlyList<DiscoveryRefusal> refused = unknown == 0
                ? []
                : [new DiscoveryRefusal(DiscoveryRefusalReason.UnknownType, null, unknown)];
            // The final report carries the number of properties offered and the refusal list,
            // which is empty when every type mapped.
            progress?.Report(new DiscoveryProgress(properties.Count, null, null, refused));

            var description = new ThingDescription
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = "urn:" + plan.DeviceName,
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = plan.DeviceName,
                Base = plan.Endpoint.ToString(),
                Title = plan.DeviceName,
                Properties = properties,
                Actions = new Dictionary<string, TDAction>()
            };

            // BrowseChannels is false, because the properties are the whole result.
            return new DatabaseScanCandidate(
                new ProtocolDiscoveryResult
                {
                    Endpoint = description.Base,
                    SuggestedName = plan.DeviceName,
                    Description = description,
                    BrowseChannels = false
                },
                refused);
        }
    }
}

/*
 * Keeps one counter row per sequential metadata field and scope, and hands out counter values from
 * those rows. ReconcileModelAsync brings a model's stored rows in line with its current units and
 * procedures by deleting rows that no longer fit and adding missing ones. SetNextValueAsync moves
 * one counter to a chosen value after checking its field. ReserveAsync parses each request's scope
 * key and checks it against stored definitions through EF queries. Then, on the context's raw
 * SQLite connection and inside one immediate transaction, it inserts any missing rows and advances
 * each counter, returning the emitted values in request order.
 */
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Runtime.CompilerServices;

namespace Lab.Desktop.Database.Repositories;

/// <summary>
/// Both the EF queries and the raw SQL in ReserveAsync go through the same injected
/// ConfigDbContext, so they share its connection.
/// </summary>
internal sealed class SequentialMetadataCounterRepository : ISequentialMetadataCounterRepository
{
    private readonly ConfigDbContext _context;

    public SequentialMetadataCounterRepository(ConfigDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Rows come back untracked and sorted by field id, then scope key, so the order stays the same
    /// from call to call.
    /// </summary>
    public async Task<IReadOnlyList<MetadataCounterState>> GetAllAsync(
        CancellationToken cancellationToken = default) =>
        await _context.MetadataCounterStates
            .AsNoTracking()
            .OrderBy(state => state.MetadataFieldId)
            .ThenBy(state => state.ScopeKey)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Loads the model's unit and procedure ids as sets, its Sequential fields, and the tracked
    /// counter rows of those fields. It deletes each row that fails MatchesCurrentScope or repeats
    /// an already kept field and key pair, then adds a row for each scope target that is still
    /// missing. Both steps are saved by one SaveChangesAsync call.
    /// </summary>
    public async Task ReconcileModelAsync(
        Guid modelId,
        CancellationToken cancellationToken = default)
    {
        var unitIds = (await _context.Units
                .AsNoTracking()
                .Where(unit => unit.ModelId == modelId)
                .Select(unit => unit.Id)
                .ToListAsync(cancellationToken))
            .ToHashSet();
        var procedureIds = (await _context.Procedures
                .AsNoTracking()
                .Where(procedure => procedure.ModelId == modelId)
                .Select(procedure => procedure.Id)
                .ToListAsync(cancellationToken))
            .ToHashSet();
        var fields = await _context.MetadataFields
            .AsNoTracking()
            .Where(field => field.ModelId == modelId
                && field.Kind == MetadataFieldKind.Sequential)
            .ToListAsync(cancellationToken);
        var fieldIds = fields.Select(field => field.Id).ToArray();
        // Every loaded state has a MetadataFieldId taken from fieldIds, so the indexer lookup in
        // the loop below finds its scope.
        var scopes = fields.ToDictionary(field => field.Id, field => field.CounterScope);
        // Unlike the other queries, this one is tracked, because Remove below needs tracked
        // entities.
        var states = await _context.MetadataCounterStates
            .Where(state => fieldIds.Contains(state.MetadataFieldId))
            .ToListAsync(cancellationToken);
        // Shared by the removal loop and the local Add function: keys kept in the first pass stop
        // Add from inserting a second row for the same field and key.
        var retainedKeys = new HashSet<(Guid FieldId, string ScopeKey)>();

        foreach (var state in states)
        {
            // Add short-circuits, so a matching row whose key was already kept is treated as a
            // duplicate and removed.
            if (MatchesCurrentScope(state, scopes[state.MetadataFieldId], unitIds, procedureIds)
                && retainedKeys.Add((state.MetadataFieldId, state.ScopeKey)))
            {
                continue;
            }

            _context.MetadataCounterStates.Remove(state);
        }

        foreach (var field in fields)
        {
            switch (field.CounterScope)
            {
                case MetadataCounterScope.Model:
                    Add(field, null, null);
                    break;
                case MetadataCounterScope.Unit:
                    foreach (var unitId in unitIds)
                        Add(field, unitId, null);
                    break;
                case MetadataCounterScope.Procedure:
                    foreach (var procedureId in procedureIds)
                        Add(field, null, procedureId);
                    break;
                // Every procedure is paired with every unit; for example, 2 procedures and 3 units
                // give 6 Add calls for each field.
                case MetadataCounterScope.ProcedureUnit:
                    foreach (var procedureId in procedureIds)
                    foreach (var unitId in unitIds)
                        Add(field, unitId, procedureId);
                    break;
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        // Passes Guid.Empty to CounterScopeKey where the scope has no unit or procedure. New rows
        // start with no LastEmitted value and with the field's InitialCounterValue as NextValue.
        void Add(MetadataField field, Guid? unitId, Guid? procedureId)
        {
            var scopeKey = field.CounterScopeKey(unitId ?? Guid.Empty, procedureId ?? Guid.Empty);

            if (!retainedKeys.Add((field.Id, scopeKey)))
            {
                return;
            }

            _context.MetadataCounterStates.Add(new MetadataCounterState
            {
                MetadataFieldId = field.Id,
                ScopeKey = scopeKey,
                UnitId = unitId,
                ProcedureId = procedureId,
                LastEmitted = null,
                NextValue = field.InitialCounterValue
            });
        }
    }

    /// <summary>
    /// Accepts values from 0 up to and including MaximumCounterValue; with a maximum of 999, 999 is
    /// accepted while -1 and 1000 are refused. The reads are untracked, and the write goes straight
    /// to the database through ExecuteUpdateAsync.
    /// </summary>
    public async Task SetNextValueAsync(
        Guid stateId,
        long nextValue,
        CancellationToken cancellationToken = default)
    {
        if (stateId == Guid.Empty)
        {
            throw new ArgumentException(
                "A counter-state identity is required.",
                nameof(stateId));
        }

        var state = await _context.MetadataCounterStates
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == stateId,
                cancellationToken)
            ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.MetadataCounterStateMissing));
        var field = await _context.MetadataFields
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == state.MetadataFieldId,
                cancellationToken)
            ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.MetadataFieldMissing));
        if (field.Kind != MetadataFieldKind.Sequential)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.MetadataFieldNoLongerSequential,
                field.Name));
        }
        if (nextValue < 0 || nextValue > field.MaximumCounterValue)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.SequentialCounterValueOutOfRange,
                field.Name,
                field.MaximumCounterValue));
        }

        // One conditional row update is the atomic boundary. Concurrent ready,
        // reset, claim, and release work cannot read-modify-write this into a
        // stale counter value.
        var updated = await _context.MetadataCounterStates
            .Where(candidate => candidate.Id == stateId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(candidate => candidate.NextValue, nextValue),
                cancellationToken);
        // Zero rows updated means the row was gone by the time of the update, even though the
        // earlier read found it.
        if (updated != 1)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.MetadataCounterStateMissing));
        }
    }

    /// <summary>
    /// An empty list returns at once without touching the database. reserved[i] answers
    /// requests[i]; two requests for the same field and key in one call get consecutive values,
    /// because each one advances the row in turn.
    /// </summary>
    public async Task<IReadOnlyList<long>> ReserveAsync(
        IReadOnlyList<SequentialMetadataCounterRequest> requests,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
        {
            return [];
        }

        // Prepare throws on the first malformed request, before any database work.
        var prepared = requests.Select(Prepare).ToArray();
        // Validation runs before the transaction begins, using the context's queries. The field's
        // maximum must match the request, and the unit or procedure must belong to the field's
        // model. A request built from an outdated definition is refused before any counter moves.
        await ValidatePersistedDefinitionsAsync(prepared, cancellationToken);

        // The cast only succeeds when the context runs on the SQLite provider; any other
        // connection type throws InvalidCastException.
        var connection = (SqliteConnection)_context.Database.GetDbConnection();
        // The connection is closed afterwards only if this method opened it, so a connection the
        // context already held open stays open.
        var openedHere = connection.State != ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            // With deferred set to false, the transaction begins as IMMEDIATE and takes the write
            // lock up front, so no other writer can slip in between the insert and update steps.
            // If any step throws, the transaction is disposed without a commit and none of the
            // batch's counters move.
            await using var transaction = connection.BeginTransaction(deferred: false);
            var reserved = new long[prepared.Length];
            for (var index = 0; index < prepared.Length; index++)
            {
                var current = prepared[index];
                await EnsureStateAsync(connection, transaction, current,
                    cancellationToken);
                reserved[index] = await AdvanceStateAsync(connection, transaction,
                    current, cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return reserved;
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Loads the fields, units and procedures named by the batch with one query per table over
    /// distinct ids, then checks each reservation in memory. A missing or non-sequential field, or
    /// a mismatched maximum, is reported as MetadataFieldMissing. A foreign or unknown unit or
    /// procedure, or a scope key that does not rebuild the same, is reported as
    /// SequentialCounterScopeUnresolved.
    /// </summary>
    private async Task ValidatePersistedDefinitionsAsync(
        IReadOnlyList<PreparedReservation> reservations,
        CancellationToken cancellationToken)
    {
        var fieldIds = reservations.Select(item => item.Request.MetadataFieldId)
            .Distinct()
            .ToArray();
        var fields = await _context.MetadataFields
            .AsNoTracking()
            .Where(field => fieldIds.Contains(field.Id))
            .ToDictionaryAsync(field => field.Id, cancellationToken);
        var unitIds = reservations
            .Where(item => item.UnitId.HasValue)
            .Select(item => item.UnitId!.Value)
            .Distinct()
            .ToArray();
        var procedureIds = reservations
            .Where(item => item.ProcedureId.HasValue)
            .Select(item => item.ProcedureId!.Value)
            .Distinct()
            .ToArray();
        // Maps each unit id to the ModelId of that unit.
        var unitProcedures = await _context.Units
            .AsNoTracking()
            .Where(unit => unitIds.Contains(unit.Id))
            .ToDictionaryAsync(unit => unit.Id, unit => unit.ModelId, cancellationToken);
        var procedureModels = await _context.Procedures
            .AsNoTracking()
            .Where(procedure => procedureIds.Contains(procedure.Id))
            .ToDictionaryAsync(procedure => procedure.Id, procedure => procedure.ModelId,
                cancellationToken);

        foreach (var reservation in reservations)
        {
            if (!fields.TryGetValue(reservation.Request.MetadataFieldId, out var field)
                || field.Kind != MetadataFieldKind.Sequential)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.MetadataFieldMissing));
            }
            // The request names no model of its own; the field's model is held against the unit
            // or procedure its scope names below.
            if (field.MaximumCounterValue != reservation.Request.MaximumValue)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.MetadataFieldMissing));
            }
            // A check is made only for the ids the scope key carries. For example, a unit that
            // exists but belongs to another model fails here, and so does one that is not found at
            // all.
            if ((reservation.UnitId is { } unitId
                    && (!unitProcedures.TryGetValue(unitId, out var unitModelId)
                        || unitModelId != field.ModelId))
                || (reservation.ProcedureId is { } procedureId
                    && (!procedureModels.TryGetValue(procedureId, out var procedureModelId)
                        || procedureModelId != field.ModelId)))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.SequentialCounterScopeUnresolved, field.Name));
            }
            // The key rebuilt from the parsed ids must equal the request's exact text, so a key
            // whose form differs from what the field produces now is refused.
            if (field.CounterScopeKey(reservation.UnitId ?? Guid.Empty,
                    reservation.ProcedureId ?? Guid.Empty) != reservation.Request.ScopeKey)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.SequentialCounterScopeUnresolved, field.Name));
            }
        }
    }

    /// <summary>
    /// Checks the bounds first: InitialValue must be at least 0 and MaximumValue at least
    /// InitialValue, so initial 1 with maximum 0 is refused. It then turns the scope key into
    /// nullable unit and procedure ids by its prefix; a key matching none of the four forms throws.
    /// </summary>
    private static PreparedReservation Prepare(SequentialMetadataCounterRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.MetadataFieldId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "A sequential metadata reservation needs a field identity.");
        }
        if (request.InitialValue < 0 || request.MaximumValue < request.InitialValue)
        {
            throw new InvalidOperationException(
                "A sequential metadata reservation has invalid counter bounds.");
        }
        if (string.IsNullOrWhiteSpace(request.ScopeKey))
        {
            throw new InvalidOperationException(
                "A sequential metadata reservation needs a scope key.");
        }

        // The match is exact and ordinal, so "Model" or "model " is not accepted.
        if (string.Equals(request.ScopeKey, "model", StringComparison.Ordinal))
        {
            return new PreparedReservation(request, null, null);
        }
        if (request.ScopeKey.StartsWith("unit:", StringComparison.Ordinal)
            && TryParseCanonicalGuid(request.ScopeKey["unit:".Length..], out var parsedUnitId))
        {
            return new PreparedReservation(request, parsedUnitId, null);
        }
        if (request.ScopeKey.StartsWith("procedure:", StringComparison.Ordinal)
            && TryParseCanonicalGuid(request.ScopeKey["procedure:".Length..],
                out var parsedProcedureId))
        {
            return new PreparedReservation(request, null, parsedProcedureId);
        }
        if (request.ScopeKey.StartsWith("procedure-unit:", StringComparison.Ordinal))
        {
            // The procedure id comes first and the unit id second; a key with a third
            // colon-separated segment makes parts.Length 3 and is rejected.
            var parts = request.ScopeKey["procedure-unit:".Length..].Split(':');
            if (parts.Length == 2
                && TryParseCanonicalGuid(parts[0], out parsedProcedureId)
                && TryParseCanonicalGuid(parts[1], out parsedUnitId))
            {
                return new PreparedReservation(request, parsedUnitId, parsedProcedureId);
            }
        }

        // This is also reached when a known prefix is followed by text that is not a canonical id.
        throw new InvalidOperationException(
            $"Counter scope key '{request.ScopeKey}' is invalid.");
    }

    /// <summary>
    /// Holds the request together with the ids parsed from its key; a null id means the scope does
    /// not cover that dimension.
    /// </summary>
    private sealed record PreparedReservation(
        SequentialMetadataCounterRequest Request,
        Guid? UnitId,
        Guid? ProcedureId);

    /// <summary>
    /// A row fits only if its UnitId and ProcedureId are present or null as the scope requires,
    /// every id it holds still belongs to the model, and its ScopeKey equals the text built from
    /// those ids in "N" format. An unknown scope returns false, so ReconcileModelAsync deletes such
    /// a row.
    /// </summary>
    private static bool MatchesCurrentScope(
        MetadataCounterState state,
        MetadataCounterScope scope,
        IReadOnlySet<Guid> unitIds,
        IReadOnlySet<Guid> procedureIds) =>
        scope switch
        {
            MetadataCounterScope.Model =>
                state.UnitId is null && state.ProcedureId is null
                && string.Equals(state.ScopeKey, "model", StringComparison.Ordinal),
            MetadataCounterScope.Unit =>
                state.UnitId is { } stateUnitId
                && unitIds.Contains(stateUnitId)
                && state.ProcedureId is null
                && string.Equals(state.ScopeKey, $"unit:{stateUnitId:N}",
                    StringComparison.Ordinal),
            MetadataCounterScope.Procedure =>
                state.UnitId is null
                && state.ProcedureId is { } stateProcedureId
                && procedureIds.Contains(stateProcedureId)
                && string.Equals(state.ScopeKey, $"procedure:{stateProcedureId:N}",
                    StringComparison.Ordinal),
            MetadataCounterScope.ProcedureUnit =>
                state.UnitId is { } stateUnitId
                && unitIds.Contains(stateUnitId)
                && state.ProcedureId is { } stateProcedureId
                && procedureIds.Contains(stateProcedureId)
                && string.Equals(
                    state.ScopeKey,
                    $"procedure-unit:{stateProcedureId:N}:{stateUnitId:N}",
                    StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Inserts a fresh row whose NextValue is the request's InitialValue. ON CONFLICT leaves an
    /// existing row, and its counter, untouched. SQLite accepts this conflict target only when a
    /// unique index covers MetadataFieldId and ScopeKey.
    /// </summary>
    private static async Task EnsureStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PreparedReservation reservation,
        CancellationToken cancellationToken)
    {
        const string sql = """
            INSERT INTO "MetadataCounterStates"
                ("Id", "MetadataFieldId", "ScopeKey", "UnitId", "ProcedureId", "LastEmitted", "NextValue")
            VALUES
                ($id, $fieldId, $scopeKey, $unitId, $procedureId, NULL, $initial)
            ON CONFLICT ("MetadataFieldId", "ScopeKey") DO NOTHING;
            """;

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", Guid.NewGuid());
        command.Parameters.AddWithValue("$fieldId",
            reservation.Request.MetadataFieldId);
        command.Parameters.AddWithValue("$scopeKey", reservation.Request.ScopeKey);
        // A null id is written as DBNull so the column stores NULL.
        command.Parameters.AddWithValue("$unitId", (object?)reservation.UnitId ?? DBNull.Value);
        command.Parameters.AddWithValue("$procedureId",
            (object?)reservation.ProcedureId ?? DBNull.Value);
        command.Parameters.AddWithValue("$initial", reservation.Request.InitialValue);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the old NextValue and moves NextValue on, going back to the initial value after the
    /// maximum. With initial 1 and maximum 3, successive calls return 1, 2, 3, then 1 again. A row
    /// whose NextValue lies outside 0 to maximum is left unchanged and returns nothing; for
    /// example, NextValue 7 with the maximum lowered to 5.
    /// </summary>
    private static async Task<long> AdvanceStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PreparedReservation reservation,
        CancellationToken cancellationToken)
    {
        // The state-specific update is the reservation boundary. LastEmitted must be the
        // value captured by the UPDATE's old row, so it is never derived by
        // reading a separate SELECT after commit.
        const string sql = """
            UPDATE "MetadataCounterStates"
            SET "LastEmitted" = "NextValue",
                "NextValue" = CASE
                    WHEN "NextValue" >= $maximum THEN $initial
                    ELSE "NextValue" + 1
                END
            WHERE "MetadataFieldId" = $fieldId
              AND "ScopeKey" = $scopeKey
              AND "NextValue" BETWEEN 0 AND $maximum
            RETURNING "LastEmitted";
            """;

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$maximum", reservation.Request.MaximumValue);
        command.Parameters.AddWithValue("$initial", reservation.Request.InitialValue);
        command.Parameters.AddWithValue("$fieldId",
            reservation.Request.MetadataFieldId);
        command.Parameters.AddWithValue("$scopeKey", reservation.Request.ScopeKey);
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        // No returned row means the key had no row or its value was out of range. The exception
        // leaves ReserveAsync's transaction uncommitted.
        if (scalar is null or DBNull)
        {
            throw new InvalidOperationException(
                $"Counter state '{reservation.Request.ScopeKey}' is missing or outside its configured range.");
        }

        // The RETURNING value is converted to long with the invariant culture.
        return Convert.ToInt64(scalar, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the 32-digit "N" form of a non-empty id is accepted, and the text must equal the id's
    /// own lowercase ToString("N"). Uppercase hex is therefore refused, which keeps one key text
    /// per id.
    /// </summary>
    private static bool TryParseCanonicalGuid(string value, out Guid id) =>
        Guid.TryParseExact(value, "N", out id)
        && id != Guid.Empty
        && string.Equals(value, id.ToString("N"), StringComparison.Ordinal);
}

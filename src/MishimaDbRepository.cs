/*
 * Stores each entity as a two-cell row, an id key string and a camel-case JSON payload, in the
 * table named by the logical type name, and reports storage and JSON failures as Result values
 * rather than exceptions. Reads open a read snapshot and filter on the id cell. Writes serialize
 * the entity and run a mutation delegate, either in a caller-supplied write transaction or in one
 * opened and committed for that call. Storage errors pass through the persistence router, which
 * turns some codes into the repository's DUPLICATE or NOT_FOUND errors.
 */
namespace Velreza.Repository.MishimaDb;

using System.Collections.Immutable;
using System.Text.Json;
using global::MishimaDb;
using MishimaWire;
using Velreza.Domain;
using Velreza.Result;
using Velreza.Result.Errors;

/// <summary>
///     Generic <see cref="IRepository{TEntity,TId}" /> over Mishima live storage (one logical row table per entity type).
/// </summary>
/// <typeparam name="TEntity">Aggregate root type.</typeparam>
/// <typeparam name="TId">Identifier type.</typeparam>
public sealed class MishimaDbRepository<TEntity, TId> : IRepository<TEntity, TId>
    where TEntity : IEntity<TId>
{
    private readonly MishimaLiveDatabase _database;

    private readonly string _logicalTypeName;

    /// <summary>
    /// When set, mutations run in this transaction and are neither committed nor disposed here, and
    /// Add, Update and Remove skip their existence probe.
    /// </summary>
    private readonly MishimaWriteTransaction? _writeTransaction;

    public MishimaDbRepository(MishimaLiveDatabase database, string logicalTypeName)
        : this(database, logicalTypeName, null)
    {
    }

    public MishimaDbRepository(MishimaLiveDatabase database, string logicalTypeName, MishimaWriteTransaction? writeTransaction)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logicalTypeName = logicalTypeName ?? throw new ArgumentNullException(nameof(logicalTypeName));

        // This check runs after the null check, so a null name throws ArgumentNullException and an
        // empty one throws ArgumentException.
        if (logicalTypeName.Length == 0)
            throw new ArgumentException("Logical type name must not be empty.", nameof(logicalTypeName));

        _writeTransaction = writeTransaction;
    }

    /// <inheritdoc />
    public Result<TEntity> GetById(TId id)
    {
        ArgumentNullException.ThrowIfNull(id);

        // The id is formatted the same way ExecuteMutation formats the Id cell, so lookups match
        // rows it wrote.
        var keyToken = MishimaDbDocumentIdFormatter.Format(id);

        var snapshotResult = _database.TryBeginReadSnapshot();
        if (!snapshotResult.IsSuccess(out var snapshot, out var snapshotError))
            return Result.Error<TEntity>(snapshotError);

        // The snapshot is disposed on every return below, including the not-found and corrupt-row
        // results.
        using (snapshot)
        {
            var filter = new MishimaRowFilterSpec(
                MishimaDbEntitySchemas.IdFieldOrdinal,
                MishimaCellValue.Utf8String(keyToken));

            // The filter limits the stream to rows whose Id cell equals the key token.
            var rowsResult = snapshot.TryEnumerateRowBatches(
                _logicalTypeName,
                new MishimaRowStreamOptions(1, 65536, 0, null),
                filter);
            if (!rowsResult.IsSuccess(out var rows, out var rowsError))
                return MishimaDbRepositoryPersistenceRouter.MapAfterGetById<TEntity, TId>(rowsError, id);

            // Batches are flattened and only the first matching row is used; any further rows with
            // the same key are ignored.
            var first = rows.SelectMany(b => b.Rows).FirstOrDefault();
            if (first is null) return Result.Error<TEntity>(new SimpleError($"Entity with id '{id}' not found.", "NOT_FOUND", ErrorSeverity.Exception));

            return TryDeserializeRow(first);
        }
    }

    /// <inheritdoc />
    public Result Add(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (_writeTransaction is null)
        {
            // The insert is refused only when the probe succeeds. A probe that fails for any
            // reason, such as a snapshot error or an unreadable payload, lets the insert go ahead.
            var probe = GetById(entity.Id);
            if (probe.IsSuccess())
                return MishimaDbRepositoryPersistenceRouter.MapAfterAdd<TEntity, TId>(
                    new SimpleError($"Entity with id '{entity.Id}' already exists.", "DUPLICATE", ErrorSeverity.Exception),
                    entity);
        }

        return ExecuteMutation(
            entity,
            (tx, logicalTypeName, cells) => tx.TryInsertRow(logicalTypeName, cells),
            MishimaDbRepositoryPersistenceRouter.MapAfterAdd<TEntity, TId>);
    }

    /// <inheritdoc />
    public Result Update(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (_writeTransaction is null)
        {
            var probe = GetById(entity.Id);
            // Any failed probe, including a snapshot or deserialize failure, is reported as
            // NOT_FOUND instead of the underlying error.
            if (!probe.IsSuccess())
                return MishimaDbRepositoryPersistenceRouter.MapAfterReplace<TEntity, TId>(
                    new SimpleError($"Entity with id '{entity.Id}' not found.", "NOT_FOUND", ErrorSeverity.Exception),
                    entity);
        }

        var primaryKey = MishimaDbDocumentIdFormatter.Format(entity.Id);

        return ExecuteMutation(
            entity,
            (tx, logicalTypeName, cells) =>
            {
                // Replacement is a delete followed by an insert on the same transaction. A failed
                // delete stops before the insert, and its error goes to MapAfterReplace. In the
                // per-call case, a failed insert leaves the transaction disposed without a commit.
                var deleted = tx.TryDeleteRow(logicalTypeName, MishimaCellValue.Utf8String(primaryKey));
                if (!deleted.IsSuccess()) return deleted;
                return tx.TryInsertRow(logicalTypeName, cells);
            },
            MishimaDbRepositoryPersistenceRouter.MapAfterReplace<TEntity, TId>);
    }

    /// <inheritdoc />
    public Result Remove(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (_writeTransaction is null)
        {
            var probe = GetById(entity.Id);
            if (!probe.IsSuccess())
                return MishimaDbRepositoryPersistenceRouter.MapAfterDelete<TEntity, TId>(
                    new SimpleError($"Entity with id '{entity.Id}' not found.", "NOT_FOUND", ErrorSeverity.Exception),
                    entity);
        }

        var primaryKey = MishimaDbDocumentIdFormatter.Format(entity.Id);

        return ExecuteMutation(
            entity,
            (tx, logicalTypeName, _) => tx.TryDeleteRow(logicalTypeName, MishimaCellValue.Utf8String(primaryKey)),
            MishimaDbRepositoryPersistenceRouter.MapAfterDelete<TEntity, TId>);
    }

    /// <summary>
    /// Builds the row cells and applies the mutation. Only JsonException is caught, so any other
    /// exception thrown by storage calls or by the delegate reaches the caller.
    /// </summary>
    private Result ExecuteMutation(
        TEntity entity,
        Func<MishimaWriteTransaction, string, ImmutableArray<MishimaCellValue>, Result> mutate,
        Func<IError, TEntity, Result> mapError)
    {
        try
        {
            var entityId = MishimaDbDocumentIdFormatter.Format(entity.Id);
            var json = JsonSerializer.Serialize(entity, MishimaDbRepositoryJsonOptions.Instance);
            // The cell order must match IdFieldOrdinal 0 and PayloadFieldOrdinal 1, because
            // TryDeserializeRow reads the payload at index 1.
            var cells = ImmutableArray.Create(
                MishimaCellValue.Utf8String(entityId),
                MishimaCellValue.Utf8String(json));

            // With a shared transaction, success is returned without a commit; the owner of the
            // transaction commits it.
            if (_writeTransaction is not null)
            {
                var mutationResult = mutate(_writeTransaction, _logicalTypeName, cells);
                if (mutationResult.IsError(out var innerError))
                    return mapError(innerError, entity);

                return Result.Success();
            }

            var beginResult = _database.TryBeginWriteTransaction();
            // A failure to begin is returned as is, without going through mapError.
            if (!beginResult.IsSuccess(out var tx, out var beginError))
                return Result.Error(beginError);

            using (tx)
            {
                var mutationResult = mutate(tx, _logicalTypeName, cells);
                if (mutationResult.IsError(out var innerError))
                    return mapError(innerError, entity);

                // Commit runs only after the mutation succeeded. Commit errors also skip mapError,
                // so they keep their storage code.
                var commitResult = tx.Commit();
                if (commitResult.IsError(out var commitError))
                    return Result.Error(commitError);

                return Result.Success();
            }
        }
        catch (JsonException ex)
        {
            // Serialization failures become an ExceptionError result.
            return Result.Error(new ExceptionError(ex));
        }
    }

    private static Result<TEntity> TryDeserializeRow(MishimaRowRecord row)
    {
        // A row with fewer than two cells would make the payload index throw, so it is reported as
        // CORRUPT instead.
        if (row.Cells.Length <= MishimaDbEntitySchemas.PayloadFieldOrdinal)
            return Result.Error<TEntity>(new SimpleError("Stored row is missing payload column.", "CORRUPT", ErrorSeverity.Exception));

        try
        {
            var json = row.Cells[MishimaDbEntitySchemas.PayloadFieldOrdinal].GetUtf8String();
            var entity = JsonSerializer.Deserialize<TEntity>(json, MishimaDbRepositoryJsonOptions.Instance);
            // Deserialize returns null for a JSON null literal, and that case is reported as
            // CORRUPT rather than as a null entity.
            if (entity is null)
                return Result.Error<TEntity>(new SimpleError("Stored payload could not be deserialized.", "CORRUPT", ErrorSeverity.Exception));

            return Result.Success(entity);
        }
        catch (JsonException ex)
        {
            return Result.Error<TEntity>(new ExceptionError(ex));
        }
    }
}

internal static class MishimaDbRepositoryJsonOptions
{
    /// <summary>
    /// Writes and reads share this one instance, so the camel-cased property names written on save
    /// match on load.
    /// </summary>
    internal static JsonSerializerOptions Instance { get; } =
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
}

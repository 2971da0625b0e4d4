namespace Velreza.Repository.MishimaDb;

using global::MishimaDb;
using Velreza.Result;
using Velreza.Result.Errors;

/// <summary>
///     Coordinates transactional boundaries with <see cref="MishimaDbRepository{TEntity,TId}" />. Pass
///     <see cref="MishimaWriteTransaction" /> into repository constructors (or expose it for composition) after
///     <see cref="Begin" />.
/// </summary>
/// <param name="database">Shared storage handle.</param>
public sealed class MishimaDbUnitOfWork(MishimaLiveDatabase database) : IUnitOfWork, IUnitOfWorkCapabilities, IDisposable
{
    private static readonly UnitOfWorkProfile CapabilitiesValue = new(
        UnitOfWorkCommitMode.AmbientWithReadOverlayOnPendingShadow,
        true,
        true,
        false);

    private readonly MishimaLiveDatabase _database = database ?? throw new ArgumentNullException(nameof(database));
    private MishimaWriteTransaction? _transaction;

    /// <summary>
    ///     Shared write transaction while an explicit unit-of-work scope is open; otherwise null.
    /// </summary>
    public MishimaWriteTransaction? WriteTransaction => _transaction;

    /// <inheritdoc />
    public UnitOfWorkProfile Capabilities => CapabilitiesValue;

    /// <inheritdoc />
    public Result Begin()
    {
        // Only one shared transaction at a time; repositories built on the first would otherwise
        // be orphaned.
        if (_transaction is not null)
            return Result.Error(new SimpleError("Write transaction already active.", "TXN_ACTIVE", ErrorSeverity.Exception));

        var txResult = _database.TryBeginWriteTransaction();
        if (!txResult.IsSuccess(out var tx, out var error))
            return Result.Error(error);

        // Repositories must be constructed after this so they receive the non-null transaction.
        _transaction = tx;
        return Result.Success();
    }

    /// <inheritdoc />
    public Task<Result> CommitAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Committing with no open scope succeeds with nothing written.
        if (_transaction is null)
            return Task.FromResult(Result.Success());

        var tx = _transaction;
        // Cleared before commit so a failed commit still ends the scope and Begin can be called
        // again.
        _transaction = null;

        // The commit result, success or error, is returned as is; the transaction is disposed
        // either way.
        var result = tx.Commit();
        tx.Dispose();
        return Task.FromResult(result);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing an uncommitted transaction ends it without committing its pending writes.
        if (_transaction is not null)
        {
            _transaction.Dispose();
            _transaction = null;
        }
    }
}

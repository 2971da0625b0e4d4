namespace Velreza.Repository;

/// <summary>
///     What a unit of work guarantees about its commit, its disposal and reads made while it is open.
/// </summary>
public sealed record UnitOfWorkProfile(
    UnitOfWorkCommitMode CommitMode,
    bool CommitIsAtomic,
    bool DisposeDiscardsPendingWrites,
    bool ReadsSeePendingWrites);

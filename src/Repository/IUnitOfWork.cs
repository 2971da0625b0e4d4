namespace Velreza.Repository;

using Velreza.Result;

public interface IUnitOfWork
{
    /// <summary>
    ///     Opens the scope whose writes <see cref="CommitAsync" /> makes visible.
    /// </summary>
    Result Begin();

    Task<Result> CommitAsync(CancellationToken cancellationToken = default);
}

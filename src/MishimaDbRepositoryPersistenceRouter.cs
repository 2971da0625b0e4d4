/*
 * Converts storage errors from repository reads and mutations into the Result returned to callers.
 * After Add, DUPLICATE is rewritten into a message carrying the entity id. After a replace or
 * delete, NOT_FOUND or MDB_DELETE is rewritten the same way. Every other code, and every GetById
 * error, goes through Map, which returns the error unchanged.
 */
namespace Velreza.Repository.MishimaDb;

using Velreza.Domain;
using Velreza.Result;
using Velreza.Result.Errors;

/// <summary>
///     Centralizes conversion of storage-layer <see cref="IError" /> codes into repository-level <see cref="Result" /> values.
///     Keeps mutation paths thin while named methods stay explicit about GetById / Add / Replace / Delete semantics.
/// </summary>
internal static class MishimaDbRepositoryPersistenceRouter
{
    internal static Result<TEntity> MapAfterGetById<TEntity, TId>(IError error, TId id) where TEntity : IEntity<TId>
    {
        return Result.Error<TEntity>(Map(error));
    }

    internal static Result MapAfterAdd<TEntity, TId>(IError error, TEntity entity) where TEntity : IEntity<TId>
    {
        // The storage message is replaced with the same DUPLICATE text that Add's own probe
        // produces.
        if (error.Code == "DUPLICATE")
            return Result.Error(new SimpleError(
                $"Entity with id '{entity.Id}' already exists.",
                "DUPLICATE",
                ErrorSeverity.Exception));

        return Result.Error(Map(error));
    }

    internal static Result MapAfterReplace<TEntity, TId>(IError error, TEntity entity) where TEntity : IEntity<TId>
    {
        // Both codes give the same NOT_FOUND message that Update's probe produces.
        if (error.Code is "NOT_FOUND" or "MDB_DELETE")
            return Result.Error(new SimpleError(
                $"Entity with id '{entity.Id}' not found.",
                "NOT_FOUND",
                ErrorSeverity.Exception));

        return Result.Error(Map(error));
    }

    internal static Result MapAfterDelete<TEntity, TId>(IError error, TEntity entity) where TEntity : IEntity<TId>
    {
        // Both codes give the same NOT_FOUND message that Remove's probe produces.
        if (error.Code is "NOT_FOUND" or "MDB_DELETE")
            return Result.Error(new SimpleError(
                $"Entity with id '{entity.Id}' not found.",
                "NOT_FOUND",
                ErrorSeverity.Exception));

        return Result.Error(Map(error));
    }

    /// <summary>
    /// Identity mapping, so any unrecognized error keeps its code and message.
    /// </summary>
    private static IError Map(IError error)
    {
        return error;
    }
}

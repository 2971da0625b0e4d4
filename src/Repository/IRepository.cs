/*
 * Keyed entity store by Id; every operation reports its outcome as a Result, and GetById also
 * carries the entity.
 */
namespace Velreza.Repository;

using Velreza.Domain;
using Velreza.Result;

public interface IRepository<TEntity, TId>
    where TEntity : IEntity<TId>
{
    Result<TEntity> GetById(TId id);

    Result Add(TEntity entity);

    Result Update(TEntity entity);

    Result Remove(TEntity entity);
}

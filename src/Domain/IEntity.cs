/*
 * Anything a repository stores exposes its identity through Id.
 */
namespace Velreza.Domain;

public interface IEntity<TId>
{
    TId Id { get; }
}

/*
 * Lets callers read what a unit of work guarantees before relying on it.
 */
namespace Velreza.Repository;

public interface IUnitOfWorkCapabilities
{
    UnitOfWorkProfile Capabilities { get; }
}

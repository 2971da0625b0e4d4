/*
 * Names how a unit of work commits; only one mode exists.
 */
namespace Velreza.Repository;

public enum UnitOfWorkCommitMode
{
    AmbientWithReadOverlayOnPendingShadow
}

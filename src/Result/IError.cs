/*
 * What every failure exposes: a short code plus a readable message.
 */
namespace Velreza.Result;

public interface IError
{
    string Code { get; }

    string Message { get; }
}

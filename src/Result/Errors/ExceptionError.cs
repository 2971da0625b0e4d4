namespace Velreza.Result.Errors;

/// <summary>
///     An error made from a caught exception; its message is the exception's.
/// </summary>
public sealed record ExceptionError(Exception Exception) : IError
{
    public string Code => "EXCEPTION";

    public string Message => Exception.Message;
}

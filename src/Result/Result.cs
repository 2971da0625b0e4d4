namespace Velreza.Result;

using System.Diagnostics.CodeAnalysis;

/// <summary>
///     Outcome of an operation: success, or the <see cref="IError" /> that stopped it.
/// </summary>
public class Result
{
    private readonly IError? _error;

    protected Result(IError? error)
    {
        _error = error;
    }

    public static Result Success()
    {
        return new Result(null);
    }

    public static Result Error(IError error)
    {
        return new Result(error);
    }

    public static Result<T> Success<T>(T value)
    {
        return new Result<T>(value, null);
    }

    public static Result<T> Error<T>(IError error)
    {
        return new Result<T>(default, error);
    }

    public bool IsSuccess()
    {
        return _error is null;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>
///     A <see cref="Result" /> that also carries the value on success.
/// </summary>
public sealed class Result<T> : Result
{
    private readonly T? _value;

    internal Result(T? value, IError? error)
        : base(error)
    {
        _value = value;
    }

    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out IError? error)
    {
        value = _value;
        return !IsError(out error);
    }
}

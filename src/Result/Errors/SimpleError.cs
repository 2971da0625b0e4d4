/*
 * A plain error carrying its message, code and severity as given.
 */
namespace Velreza.Result.Errors;

public sealed record SimpleError(string Message, string Code, ErrorSeverity Severity) : IError;

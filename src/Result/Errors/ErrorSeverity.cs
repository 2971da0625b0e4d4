/*
 * Severity attached to a SimpleError; Exception is its only value.
 */
namespace Velreza.Result.Errors;

public enum ErrorSeverity
{
    Exception
}

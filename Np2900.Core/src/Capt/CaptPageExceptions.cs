/*
 * Defines two exception types; the second can wrap an optional inner exception.
 */
namespace Np2900.Core.Capt;

public sealed class CaptPageTooLargeException(string message) : Exception(message);

public sealed class CaptPageUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

/*
 * Declares the two fallback modes, with AwgOnly as the zero default.
 */
namespace RenleBex.Core.Transport;

public enum TransportFallbackMode
{
    AwgOnly = 0,
    AwgThenVlessReality = 1,
}

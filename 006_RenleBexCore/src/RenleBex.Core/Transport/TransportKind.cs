/*
 * Declares the two transport kinds, with AmneziaWg as the zero default.
 */
namespace RenleBex.Core.Transport;

public enum TransportKind
{
    AmneziaWg = 0,
    VlessReality = 1,
}

/*
 * Declares five traffic modes, with FullVpn as the zero default.
 */
namespace RenleBex.Core;

public enum TrafficMode
{
    FullVpn = 0,
    SmartBypass = 1,
    Gaming = 2,
    IncludeListed = 3,
    ExcludeListed = 4,
}

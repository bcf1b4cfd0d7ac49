/*
 * Declares the connection actions, with None as the zero default and six numbered commands after
 * it.
 */
namespace RenleBex.Core;

public enum ConnectionAction
{
    None = 0,
    Connect = 1,
    Cancel = 2,
    Disconnect = 3,
    Retry = 4,
    AddSubscription = 5,
    Renew = 6,
}

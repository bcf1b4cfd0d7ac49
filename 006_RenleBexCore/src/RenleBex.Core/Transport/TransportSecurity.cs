/*
 * Declares whether a transport is encrypted or cleartext; Encrypted is zero.
 */
namespace RenleBex.Core.Transport;

public enum TransportSecurity
{
    Encrypted = 0,
    Cleartext = 1,
}

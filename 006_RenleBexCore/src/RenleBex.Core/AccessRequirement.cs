/*
 * Declares three access requirement levels, with None as the zero default.
 */
namespace RenleBex.Core;

public enum AccessRequirement
{
    None = 0,
    AuthenticationRequired = 1,
    ProvisioningRequired = 2,
}

/*
 * Identifies a registered service process by its ID, creation identity, account and executable
 * path.
 */
using RenleBex.Privileged.Protocol;

namespace RenleBex.Privileged.Client;

public readonly record struct ServiceRegistration(uint ProcessId, string ProcessCreationIdentity, string Account, string ExecutablePath);

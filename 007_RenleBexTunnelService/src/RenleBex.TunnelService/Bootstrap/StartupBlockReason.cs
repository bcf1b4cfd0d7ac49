namespace RenleBex.TunnelService.Bootstrap;

/// <summary>Why the service refused to open its pipe.</summary>
public enum StartupBlockReason
{
    None,
    /// <summary>
    /// Unavailable covers a missing manifest or a non-Windows host. Invalid covers a manifest that
    /// fails to load or verify.
    /// </summary>
    InstallerPolicyUnavailable,
    InstallerPolicyInvalid,
    CoordinatorReconciliationFailed
}

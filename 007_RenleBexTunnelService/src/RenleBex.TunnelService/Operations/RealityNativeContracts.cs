using System.Diagnostics;
using System.Net;
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;

namespace RenleBex.TunnelService.Operations;

/// <summary>Persisted as a number: the member order is part of runtime.json.</summary>
public enum RealityRuntimePhase
{
    Starting,
    Running,
    Cleaning,
    CleanupFailed
}

/// <summary>Route, WFP lease, Xray and TUN brought up and torn down as one owned unit.</summary>
public interface IRealityNativeAuthority
{
    Task<RealityNativeReceipt> StartAsync(VerifiedRealityTransportProfile profile, CancellationToken token);
    Task<RealityArtifactObservation> ObserveAsync(RealityNativeReceipt receipt, CancellationToken token);
    Task CleanupAsync(RealityNativeReceipt receipt, bool releaseWfp, CancellationToken token);
}

/// <summary>Single durable slot for the owned REALITY runtime; Load returns null when absent.</summary>
public interface IRealityRuntimeStore
{
    ValueTask<RealityRuntimeCommitment?> LoadAsync(CancellationToken token);
    ValueTask SaveAsync(RealityRuntimeCommitment value, CancellationToken token);
    ValueTask ClearAsync(CancellationToken token);
}

/// <summary>Anti-rollback high-water mark of accepted profile revisions.</summary>
public interface IRealityProfileRevisionAuthority
{
    ValueTask<bool> AcceptAsync(VerifiedRealityTransportProfile profile, CancellationToken token);
}

/// <summary>Binds a verified profile's device identity to the calling user on this machine.</summary>
public interface IRealityDeviceBindingAuthority
{
    ValueTask<bool> AcceptAsync(VerifiedRealityTransportProfile profile, AuthenticatedClientContext client, string privateKeyBase64, CancellationToken token);
}

public interface IServiceOwnedRealityLifecycle
{
    Task<TunnelOperationResult> StartAsync(Guid operationId, OwnerProcessIdentity owner, VerifiedRealityTransportProfile profile, CancellationToken token);
    Task<TunnelObservation> ObserveAsync(CancellationToken token);
    Task<TunnelOperationResult> ReconcileToCleanAsync(CancellationToken token);
}

/// <summary>Throws UnauthorizedAccessException or ProtocolException when the profile is refused.</summary>
public interface IServiceOwnedTransportProfileVerifier
{
    ValueTask<VerifiedRealityTransportProfile> VerifyAsync(ConnectTransportProfilePayload payload, OwnerProcessIdentity owner, CancellationToken token);
}

/// <summary>PID, image and start-time ownership of the Xray process.</summary>
public interface IXrayProcessRunner
{
    Task<int> StartAsync(string path, IReadOnlyList<string> arguments, string configPath, CancellationToken token);
    Task<bool> IsRunningAsync(int processId, string expectedPath, CancellationToken token);
    Task<DateTime> GetOwnedStartTimeUtcAsync(int processId, string expectedPath, CancellationToken token);
    Task AdoptAsync(int processId, string expectedPath, DateTime expectedStartTimeUtc, CancellationToken token);
    Task StopAsync(int processId, string expectedPath, CancellationToken token);
}

public interface IXraySystemProcess : IDisposable
{
    int Id { get; }
    string ImagePath { get; }
    DateTime StartTimeUtc { get; }
    bool HasExited { get; }
    bool CloseMainWindow();
    void Kill(bool entireProcessTree);
    Task WaitForExitAsync(CancellationToken token);
}

public interface IXraySystemProcessFactory
{
    IXraySystemProcess Start(ProcessStartInfo startInfo);
    IXraySystemProcess Attach(int processId);
}

/// <summary>Pinned host route to the REALITY server through the current underlay.</summary>
public interface IRealityEndpointRouteAuthority
{
    Task<RealityEndpointRouteReceipt> AcquireAsync(string endpointIpv4, CancellationToken token);
    Task<bool> IsPresentAsync(RealityEndpointRouteReceipt receipt, CancellationToken token);
    Task ReleaseAsync(RealityEndpointRouteReceipt receipt, CancellationToken token);
}

/// <summary>Two-phase WFP kill-switch lease: bootstrap before Xray, then the exact TUN.</summary>
public interface IRealityWfpLeaseAuthority
{
    Task BeginAsync(string leaseId, string executablePath, string endpointIpv4, CancellationToken token);
    Task BindTunnelAsync(string leaseId, ulong adapterLuid, CancellationToken token);
    Task<RealityWfpLeaseObservation> InspectAsync(string leaseId, CancellationToken token);
    Task ReleaseAsync(string leaseId, CancellationToken token);
}

public interface IWindowsRealityNetworkObserver
{
    Task<RealityNetworkObservation> ObserveAsync(string adapterName, IReadOnlyList<string> expectedDns, CancellationToken token);
}

public interface IWindowsRealityUnderlayResolver
{
    string Resolve(uint interfaceIndex, string forbiddenInterfaceName);
}

/// <summary>Persistent WFP filters of the REALITY provider.</summary>
public interface IWindowsRealityWfpNative
{
    void InstallBootstrapLease(string leaseId, string executablePath, IPAddress endpoint);
    void BindExactTunnel(string leaseId, ulong adapterLuid);
    RealityWfpLeaseObservation InspectExactLease(string leaseId);
    void RemoveExactLease(string leaseId);
    int CountOwnedFilters();
    void RemoveAllOwnedFilters();
}

/// <summary>Adapter, route and DNS inventory of this machine.</summary>
public interface IWindowsRealityNetworkNative
{
    IReadOnlyList<RealityAdapterSnapshot> InventoryAdapters();
    IReadOnlyList<RealityRouteSnapshot> InventoryRoutes();
    IReadOnlyList<string> ReadDns(ulong adapterLuid);
}

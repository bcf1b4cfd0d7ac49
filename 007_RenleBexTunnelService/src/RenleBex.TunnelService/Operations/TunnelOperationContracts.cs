using System.Collections.Immutable;

namespace RenleBex.TunnelService.Operations;

public enum ServiceRunState
{
    Unknown,
    Stopped,
    StartPending,
    StopPending,
    Running
}

public sealed record ServiceSnapshot(string Name, ServiceRunState State, string ExecutablePath);

/// <summary>Stops, deletes and inspects exactly the RenleBex engine tunnel service.</summary>
public interface IServiceControlAuthority
{
    Task<ServiceSnapshot?> InspectExactAsync(string serviceName, CancellationToken cancellationToken);
    Task StopAndDeleteExactAsync(string serviceName, CancellationToken cancellationToken);
    Task<bool> WaitForAbsentAsync(string serviceName, CancellationToken cancellationToken);
}

/// <summary>The SCM calls behind <see cref="WindowsServiceControlAuthority"/>.</summary>
public interface IWindowsServiceNative
{
    ServiceSnapshot? Query(string exactName);
    void Stop(string exactName);
    void Delete(string exactName);
}

public sealed record AdapterSnapshot(string InstanceId, string Name, ulong Luid, bool IsRenleBexOwned);

public interface IAdapterCleanupAuthority
{
    Task<IReadOnlyList<AdapterSnapshot>> InventoryOwnedAsync(CancellationToken cancellationToken);
    Task RemoveExactAsync(AdapterSnapshot adapter, CancellationToken cancellationToken);
}

/// <summary>One kind of machine state the tunnel applies: present as expected, removable, and provably absent.</summary>
public interface ITunnelArtifactAuthority
{
    Task<bool> AreExpectedPresentAsync(ulong adapterLuid, CancellationToken cancellationToken);
    Task RemoveRecordedAsync(ulong? adapterLuid, CancellationToken cancellationToken);
    Task<bool> AnyOwnedPresentAsync(CancellationToken cancellationToken);
}

public interface IRouteArtifactAuthority : ITunnelArtifactAuthority { }

public interface IDnsArtifactAuthority : ITunnelArtifactAuthority { }

public interface IFirewallArtifactAuthority : ITunnelArtifactAuthority { }

/// <summary>The IP Helper route work behind <see cref="WindowsRouteKillSwitchAuthority"/>.</summary>
public interface IWindowsRoutePolicyNative
{
    RoutePolicyReceipt? BindVpnRoutes(RoutePolicyReceipt receipt, ulong adapterLuid, ImmutableArray<string> allowedIps);
    bool VerifyFailClosed(RoutePolicyReceipt receipt, ulong adapterLuid);
    void RemoveExact(RoutePolicyReceipt receipt, ulong? adapterLuid);
    bool AnyExactPresent(RoutePolicyReceipt receipt);
}

/// <summary>The AmneziaWG engine: installs its tunnel service for a configuration and reports the peer handshake.</summary>
public interface ITunnelEngineController
{
    Task InstallTunnelServiceAsync(string enginePath, string configuration, CancellationToken cancellationToken);

    /// <summary>Unix seconds of the last peer handshake, or null when none (or the engine is unreachable).</summary>
    Task<long?> ReadLastHandshakeAsync(CancellationToken cancellationToken);

    Task RemoveConfigurationAsync(CancellationToken cancellationToken);
}

/// <summary>Pins the engine binary the installer shipped, and the SCM service to that binary.</summary>
public interface IEngineArtifactVerifier
{
    string EnginePath { get; }
    Task<bool> VerifyEngineAsync(CancellationToken cancellationToken);
    bool IsExpectedService(ServiceSnapshot service);
}

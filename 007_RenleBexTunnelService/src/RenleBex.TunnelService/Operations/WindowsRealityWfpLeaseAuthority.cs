using System.Net;
using System.Net.NetworkInformation;
using RenleBex.WinAdapters;
using Microsoft.Extensions.Logging;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// Exact observation of a single REALITY WFP lease. Fields are exact rather
/// than broad: BootstrapPresent indicates an xray.exe discovery lease exists
/// and TunnelBound indicates the adapter LUID is bound. AdapterLuid is null
/// during bootstrap-only and present once tunnel binding is confirmed.
/// </summary>
public sealed record RealityWfpLeaseObservation(
    bool BootstrapPresent,
    bool TunnelBound,
    ulong? AdapterLuid)
{
    /// <summary>
    /// The three predicates are mutually exclusive. A mixed state, such as TunnelBound without
    /// BootstrapPresent, matches none, so every caller treats it as a failure.
    /// </summary>
    public bool IsBootstrapOnly => BootstrapPresent && !TunnelBound && AdapterLuid is null;
    /// <summary>
    /// luid != 0 stops a zero LUID from ever counting as a bound tunnel.
    /// </summary>
    public bool IsRunning(ulong luid) => BootstrapPresent && TunnelBound && AdapterLuid == luid && luid != 0;
    public bool IsAbsent => !BootstrapPresent && !TunnelBound && AdapterLuid is null;
}

/// <summary>
/// Service-owned persistent WFP authority for a REALITY lease. The service
/// installs bootstrap discovery filters before Xray launch, binds the exact
/// tunnel LUID after networking is confirmed, and removes all lease-owned
/// rows on exact release.
/// </summary>
public sealed class WindowsRealityWfpLeaseAuthority : IRealityWfpLeaseAuthority
{
    private readonly IWindowsRealityWfpNative native;

    public WindowsRealityWfpLeaseAuthority()
        : this(new WindowsPersistentRealityWfpNative()) { }

    public WindowsRealityWfpLeaseAuthority(IWindowsRealityWfpNative native)
    {
        this.native = native;
    }

    public Task BeginAsync(
        string leaseId,
        string executablePath,
        string endpointIpv4,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateLeaseId(leaseId);
        var path = Path.GetFullPath(executablePath);
        // The round-trip comparison rejects forms IPAddress.TryParse accepts but does not print
        // back unchanged, such as "10.1" or leading zeros. IPv6 is rejected outright.
        if (!File.Exists(path)
            || !IPAddress.TryParse(endpointIpv4, out var endpoint)
            || endpoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || !string.Equals(endpoint.ToString(), endpointIpv4, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("REALITY WFP lease inputs are unauthorized.");

        // Phase 1: install permit/block filters for xray.exe to connect to
        // exactly the commitment-bound Reality endpoint IP. We do NOT bind
        // any adapter LUID here because the TUN adapter does not exist yet.
        native.InstallBootstrapLease(leaseId, path, endpoint);

        // Confirm the bootstrap filters are actually in place before we let
        // the caller start Xray.
        if (!native.InspectExactLease(leaseId).IsBootstrapOnly)
            throw new InvalidOperationException("REALITY WFP bootstrap lease was not confirmed.");
        return Task.CompletedTask;
    }

    public Task BindTunnelAsync(
        string leaseId,
        ulong adapterLuid,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateLeaseId(leaseId);
        if (adapterLuid == 0)
            throw new UnauthorizedAccessException("REALITY TUN identity is invalid.");
        // Phase 2: extend the existing lease with the exact TUN adapter
        // LUID. Bootstrap filters stay intact until release.
        native.BindExactTunnel(leaseId, adapterLuid);

        if (!native.InspectExactLease(leaseId).IsRunning(adapterLuid))
            throw new InvalidOperationException("REALITY WFP tunnel binding was not confirmed.");
        return Task.CompletedTask;
    }

    public Task<RealityWfpLeaseObservation> InspectAsync(
        string leaseId,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateLeaseId(leaseId);
        // Reads live native state on every call; nothing is cached.
        return Task.FromResult(native.InspectExactLease(leaseId));
    }

    public Task ReleaseAsync(string leaseId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateLeaseId(leaseId);
        // No confirmation here; callers inspect IsAbsent afterwards.
        native.RemoveExactLease(leaseId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes every owned filter only when no xray process runs from this path and no REALITY
    /// adapter exists. If either remains, it returns early when a committed runtime exists and
    /// throws otherwise. On non-Windows it does nothing.
    /// </summary>
    public void RecoverOrphanedFilters(string executablePath, bool committedRuntimeExists = false)
    {
        if (!OperatingSystem.IsWindows()) return;
        var path = Path.GetFullPath(executablePath);
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("xray"))
        {
            using (process)
            {
                string? imagePath;
                // An unreadable process image throws rather than being skipped, so an unverifiable
                // process never lets filters be removed.
                try { imagePath = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                { throw new UnauthorizedAccessException("Unable to verify orphaned Xray process state.", ex); }
                // Processes named xray that run from other paths are ignored.
                if (imagePath is not null && string.Equals(Path.GetFullPath(imagePath), path,
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (committedRuntimeExists) return;
                    throw new InvalidOperationException("A verified Xray process still owns the REALITY kill switch.");
                }
            }
        }
        // This literal must stay equal to WindowsRealityNativeAuthority.AdapterName.
        if (NetworkInterface.GetAllNetworkInterfaces().Any(static value =>
            string.Equals(value.Name, "RenleBexReality", StringComparison.Ordinal)))
        {
            if (committedRuntimeExists) return;
            throw new InvalidOperationException("The REALITY adapter still owns the kill switch.");
        }
        native.RemoveAllOwnedFilters();
        // Removal is confirmed by count, so any remaining owned filter fails recovery.
        if (native.CountOwnedFilters() != 0)
            throw new InvalidOperationException("Orphaned REALITY WFP filters remain after recovery.");
    }

    /// <summary>
    /// Validates the fixed lease identifier format: reality-{64 lowercase hex}.
    /// Prevents injection of unexpected characters into WFP context strings.
    /// </summary>
    private static void ValidateLeaseId(string? leaseId)
    {
        // Total length 72. Uppercase hex is rejected, matching what LeaseId produces.
        if (leaseId is null || !leaseId.StartsWith("reality-", StringComparison.Ordinal)
            || leaseId.Length != "reality-".Length + 64
            || leaseId.AsSpan("reality-".Length).ContainsAnyExcept("0123456789abcdef"))
            throw new UnauthorizedAccessException("REALITY WFP lease identity is invalid.");
    }
}

/*
 * Starts, watches and tears down the native side of a Windows REALITY tunnel by driving five
 * collaborators in a fixed order: endpoint route, WFP bootstrap lease, Xray process, TUN/route/DNS
 * observation, then WFP tunnel binding. Each step is checked through an inspect or presence call
 * before the next one begins. Once the route is acquired, any failure goes into a cleanup that
 * must prove the network state absent before it removes the lease and then the route. StartAsync
 * returns the Xray receipt extended with the lease id, expected DNS, adapter LUID and route
 * receipt, and ObserveAsync and CleanupAsync read those same fields back.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// Composes Xray process ownership, native TUN/route/DNS observation, and
/// WFP lease authority into a single fail-closed native runtime authority.
/// Commits only after all native signals are exactly proven; any uncertainty
/// leaves the WFP lease intact so it is not released prematurely.
/// </summary>
public sealed class WindowsRealityNativeAuthority : IRealityNativeAuthority
{
    /// <summary>
    /// The TUN adapter name is passed to the underlay resolver and to every network observation;
    /// RecoverOrphanedFilters in the WFP authority matches the literal "RenleBexReality" by itself,
    /// so the two must stay equal.
    /// </summary>
    public const string AdapterName = "RenleBexReality";
    private readonly IRealityXrayController xray;
    private readonly IWindowsRealityNetworkObserver network;
    private readonly IRealityWfpLeaseAuthority wfp;
    private readonly IRealityEndpointRouteAuthority endpointRoute;
    private readonly IWindowsRealityUnderlayResolver underlayResolver;
    private readonly ILogger<WindowsRealityNativeAuthority>? logger;
    private readonly string fullXrayPath;

    public WindowsRealityNativeAuthority(
        IRealityXrayController xray,
        IWindowsRealityNetworkObserver network,
        IRealityWfpLeaseAuthority wfp,
        IRealityEndpointRouteAuthority endpointRoute,
        IWindowsRealityUnderlayResolver underlayResolver,
        string xrayPath,
        ILogger<WindowsRealityNativeAuthority>? logger = null)
    {
        this.xray = xray;
        this.network = network;
        this.wfp = wfp;
        this.endpointRoute = endpointRoute;
        this.underlayResolver = underlayResolver;
        this.logger = logger;
        // Resolved once to an absolute path, so the WFP bootstrap filters name the same executable
        // image whatever the working directory is when StartAsync runs.
        this.fullXrayPath = Path.GetFullPath(xrayPath);
    }

    public async Task<RealityNativeReceipt> StartAsync(
        VerifiedRealityTransportProfile profile,
        CancellationToken token)
    {
        // LeaseId runs before any native work, so a malformed digest throws before a route or
        // lease exists and nothing needs cleaning up.
        ArgumentNullException.ThrowIfNull(profile);
        // Lease IDs are derived from the canonical envelope digest to bind
        // each WFP lease to exactly one authorized request.
        var leaseId = LeaseId(profile.EnvelopeSha256);

        // Acquire the exact Reality endpoint route before the WFP bootstrap.
        // The route must be confirmed present before Xray may connect.
        var routeReceipt = await endpointRoute.AcquireAsync(profile.Reality.EndpointIpv4, token).ConfigureAwait(false);
        // This stays null until Xray has launched; cleanup uses it to skip stopping a process that
        // never started.
        RealityNativeReceipt? started = null;
        // Used only in the failure log, and updated just before each step so the log names the
        // step that threw.
        string stage = "EndpointRoute";
        // A default ImmutableArray has no backing array, so it is mapped to an empty array. The
        // same array goes to Xray, to every observation and into the receipt, so later checks
        // compare against identical DNS values.
        var expectedDns = profile.Awg.Dns.IsDefault
            ? Array.Empty<string>()
            : profile.Awg.Dns.ToArray();
        try
        {
            if (!await endpointRoute.IsPresentAsync(routeReceipt, token).ConfigureAwait(false))
                throw new InvalidOperationException("REALITY endpoint exception route was not confirmed before WFP activation.");
            stage = "WfpBootstrap";
            await wfp.BeginAsync(leaseId, fullXrayPath, profile.Reality.EndpointIpv4, token).ConfigureAwait(false);
            // The lease is inspected again through the interface rather than trusting BeginAsync,
            // so any implementation must show the bootstrap-only state: present, not tunnel-bound
            // and without a LUID.
            if (!(await wfp.InspectAsync(leaseId, token).ConfigureAwait(false)).IsBootstrapOnly)
                throw new InvalidOperationException("REALITY WFP bootstrap lease was not confirmed before Xray launch.");
            stage = "XrayStart";
            // The physical interface given to Xray is derived from the interface index recorded in
            // the endpoint route receipt.
            var physicalInterface = underlayResolver.Resolve(
                routeReceipt.InterfaceIndex,
                AdapterName);
            started = await xray.StartAsync(
                new RealityEndpointProfile(
                profile.ServerId,
                profile.Reality.EndpointIpv4,
                profile.Reality.UserId,
                profile.Reality.PublicKey,
                profile.Reality.ShortId,
                profile.Reality.ServerName,
                expectedDns,
                physicalInterface),
                token).ConfigureAwait(false);
            stage = "TunNetworkObservation";
            // Poll for TUN/route/DNS for a bounded window. Windows adapter,
            // interface routing and DNS registration can lag the Xray process
            // launch. Retrying prevents a false pre-commit failure that would
            // tear down Xray and the WFP bootstrap before the adapter has
            // finished initializing.
            var observed = new RealityNetworkObservation(false, false, false, null);
            // 20 attempts with at most 19 pauses of 250 ms, giving a wait of about 4.75 seconds
            // plus observation time before failing.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                observed = await network.ObserveAsync(AdapterName, expectedDns, token).ConfigureAwait(false);
                // A null or zero LUID counts as not ready even when the other three flags hold,
                // because the tunnel binding needs a nonzero LUID.
                if (observed.TunPresent && observed.RoutePresent && observed.DnsPresent
                    && observed.AdapterLuid is > 0)
                    break;
                // No pause after the last attempt, so an unconfirmed state fails at once.
                if (attempt + 1 < 20)
                    await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
            }
            // Tested again because exhausting the loop leaves the last failing observation in
            // observed.
            if (!(observed.TunPresent && observed.RoutePresent && observed.DnsPresent && observed.AdapterLuid is > 0))
                throw new InvalidOperationException("REALITY TUN, routes, and DNS were not confirmed.");

            // Extend the existing WFP lease with the exact TUN LUID.
            stage = "WfpTunnelBinding";
            await wfp.BindTunnelAsync(leaseId, observed.AdapterLuid.Value, token).ConfigureAwait(false);
            if (!(await wfp.InspectAsync(leaseId, token).ConfigureAwait(false)).IsRunning(observed.AdapterLuid.Value))
                throw new InvalidOperationException("REALITY WFP tunnel binding was not confirmed.");
            // The with-expression copies the Xray receipt and adds the four fields that
            // ObserveAsync and CleanupAsync read back.
            return started with
            {
                WfpLeaseId = leaseId,
                ExpectedDns = expectedDns,
                AdapterLuid = observed.AdapterLuid,
                EndpointRoute = routeReceipt
            };
        }
        catch (Exception startError)
        {
            // Log at the stage boundary so operators can distinguish the
            // failure point.
            logger?.LogWarning(
                "REALITY native startup failed at {Stage} with {ExceptionType}.",
                stage,
                startError.GetType().Name);
            // Fail closed cleanup order: stop Xray first, then remove the WFP
            // lease, then release the endpoint route. WFP bootstrap remains in
            // place until network state is proven absent.
            try
            {
                // Cleanup uses CancellationToken.None so a cancelled start cannot abort the
                // teardown halfway.
                if (started is not null) await xray.StopAsync(started, CancellationToken.None).ConfigureAwait(false);
                var residual = await network.ObserveAsync(AdapterName, expectedDns, CancellationToken.None).ConfigureAwait(false);
                // Throwing here skips ReleaseAsync, so the WFP lease and the endpoint route both
                // stay in place; the exception becomes cleanupError below.
                if (residual.TunPresent || residual.RoutePresent || residual.DnsPresent)
                    throw new InvalidOperationException("REALITY network cleanup was not proven; WFP bootstrap retained.");
                await wfp.ReleaseAsync(leaseId, CancellationToken.None).ConfigureAwait(false);
                if (!(await wfp.InspectAsync(leaseId, CancellationToken.None).ConfigureAwait(false)).IsAbsent)
                    throw new InvalidOperationException("REALITY WFP lease remained after failed Xray start.");
                await endpointRoute.ReleaseAsync(routeReceipt, CancellationToken.None).ConfigureAwait(false);
                if (await endpointRoute.IsPresentAsync(routeReceipt, CancellationToken.None).ConfigureAwait(false))
                    throw new InvalidOperationException("REALITY endpoint route remained after failed Xray start.");
            }
            catch (Exception cleanupError)
            {
                // The caller receives both the startup failure and the reason cleanup could not be
                // proven.
                throw new AggregateException(
                    "Xray start failed and fail-closed cleanup was not proven.",
                    startError,
                    cleanupError);
            }
            // Reached only when cleanup was proven, and rethrows the original startup exception
            // with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// The route flag holds only when both the adapter routes and the endpoint exception route are
    /// present. WFP counts as present only when the lease is running with the receipt's LUID, so a
    /// bootstrap-only lease reports false.
    /// </summary>
    public async Task<RealityArtifactObservation> ObserveAsync(RealityNativeReceipt receipt, CancellationToken token)
    {
        var processPresent = await xray.ObserveAsync(receipt, token).ConfigureAwait(false);
        var expected = receipt.ExpectedDns ?? Array.Empty<string>();
        var observedNetwork = await network.ObserveAsync(AdapterName, expected, token).ConfigureAwait(false);
        var observedWfp = await wfp.InspectAsync(receipt.WfpLeaseId, token).ConfigureAwait(false);
        var wfpPresent = receipt.AdapterLuid.HasValue && observedWfp.IsRunning(receipt.AdapterLuid.Value);
        // A receipt without a route receipt reports false without querying the route authority.
        var endpointRoutePresent = receipt.EndpointRoute is not null && await endpointRoute.IsPresentAsync(receipt.EndpointRoute, token).ConfigureAwait(false);
        return new RealityArtifactObservation(
            processPresent,
            observedNetwork.TunPresent,
            observedNetwork.RoutePresent && endpointRoutePresent,
            observedNetwork.DnsPresent,
            wfpPresent);
    }

    /// <summary>
    /// Stops Xray first, then requires the TUN, routes and DNS to be gone. With releaseWfp false it
    /// returns after that check and leaves the lease and endpoint route in place; otherwise it
    /// removes the lease, then the route, and verifies each.
    /// </summary>
    public async Task CleanupAsync(RealityNativeReceipt receipt, bool releaseWfp, CancellationToken token)
    {
        await xray.StopAsync(receipt, token).ConfigureAwait(false);
        var expected = receipt.ExpectedDns ?? Array.Empty<string>();
        var residual = await network.ObserveAsync(AdapterName, expected, token).ConfigureAwait(false);
        if (residual.TunPresent || residual.RoutePresent || residual.DnsPresent)
            throw new InvalidOperationException("REALITY network cleanup is not proven; WFP lease retained.");
        if (!releaseWfp) return;
        await wfp.ReleaseAsync(receipt.WfpLeaseId, token).ConfigureAwait(false);
        if (!(await wfp.InspectAsync(receipt.WfpLeaseId, token).ConfigureAwait(false)).IsAbsent)
            throw new InvalidOperationException("REALITY WFP lease removal is not proven.");
        // This check follows the lease removal, so a receipt without a route throws after the WFP
        // lease is already gone.
        if (receipt.EndpointRoute is null)
            throw new InvalidOperationException("REALITY endpoint route ownership is unavailable.");
        await endpointRoute.ReleaseAsync(receipt.EndpointRoute, token).ConfigureAwait(false);
        if (await endpointRoute.IsPresentAsync(receipt.EndpointRoute, token).ConfigureAwait(false))
            throw new InvalidOperationException("REALITY endpoint route removal is not proven.");
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the length of a hex SHA-256 digest; uppercase
    /// hex is rejected. A valid digest yields "reality-" plus the 64 characters, 72 in all, the
    /// format ValidateLeaseId in the WFP authority requires.
    /// </summary>
    private static string LeaseId(string digest)
    {
        if (digest is null || digest.Length != 64 || digest.Any(value =>
            !(value is >= '0' and <= '9' || value is >= 'a' and <= 'f')))
            throw new UnauthorizedAccessException("REALITY envelope commitment is invalid.");
        return "reality-" + digest;
    }
}

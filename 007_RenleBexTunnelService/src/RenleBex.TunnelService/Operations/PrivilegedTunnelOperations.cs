/*
 * Installs, observes and removes the AmneziaWG tunnel through injected authorities.
 * InstallAndConfirmAsync runs a fixed sequence in which each step gates the next: engine hash
 * check, pre-connect kill switch, engine tunnel service, service identity, the single owned
 * adapter, route binding, DNS, firewall and a fresh handshake. It returns a named failure at the
 * first step that fails, carrying the artifacts known so far. ReconcileToCleanAsync removes the
 * service, configuration, adapters, routes, DNS and firewall entries, then takes a fresh inventory
 * and reports clean only if nothing owned remains. Polls are timed by confirmTimeout and
 * pollInterval, and handshake freshness by the injected clock.
 */
using System.Globalization;
using System.Text;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using Microsoft.Extensions.Logging;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// The AmneziaWG path: kill switch first, the engine's tunnel service, the exact adapter, routes, DNS and
/// firewall proven, then a fresh handshake. Cleanup removes each artifact and proves that none is left.
/// </summary>
public sealed class PrivilegedTunnelOperations : IPrivilegedTunnelOperations
{
    public const string ServiceName = "AmneziaWGTunnel$RenleBex";
    public const string AdapterName = "RenleBex";
    /// <summary>
    /// A handshake counts as live when it is at most 180 seconds old by the injected clock.
    /// </summary>
    private static readonly TimeSpan HandshakeFreshness = TimeSpan.FromSeconds(180);

    private readonly ITunnelEngineController engine;
    private readonly IEngineArtifactVerifier verifier;
    private readonly IServiceControlAuthority services;
    private readonly IAdapterCleanupAuthority adapters;
    private readonly WindowsRouteKillSwitchAuthority routes;
    private readonly IDnsArtifactAuthority dns;
    private readonly IFirewallArtifactAuthority firewall;
    private readonly IClock clock;
    private readonly ILogger<PrivilegedTunnelOperations>? logger;
    private readonly TimeSpan confirmTimeout;
    private readonly TimeSpan pollInterval;

    public PrivilegedTunnelOperations(
        ITunnelEngineController engine,
        IEngineArtifactVerifier verifier,
        IServiceControlAuthority services,
        IAdapterCleanupAuthority adapters,
        WindowsRouteKillSwitchAuthority routes,
        IDnsArtifactAuthority dns,
        IFirewallArtifactAuthority firewall,
        IClock clock,
        ILogger<PrivilegedTunnelOperations>? logger = null,
        TimeSpan? confirmTimeout = null,
        TimeSpan? pollInterval = null)
    {
        this.engine = engine; this.verifier = verifier; this.services = services; this.adapters = adapters;
        this.routes = routes; this.dns = dns; this.firewall = firewall; this.clock = clock; this.logger = logger;
        // Defaults: each polled step may take up to 30 seconds and is probed every 250 ms.
        this.confirmTimeout = confirmTimeout ?? TimeSpan.FromSeconds(30);
        this.pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
    }

    public async Task<TunnelOperationResult> InstallAndConfirmAsync(Guid operationId, ConnectPayload payload, CancellationToken token)
    {
        ProtocolValidators.Validate(payload);
        // Starts with no adapter LUID; the LUID is added once the adapter is found, so every later
        // failure returns it to the caller.
        var artifacts = new TunnelArtifacts(ServiceName, AdapterName, null);
        try
        {
            // A failure here returns no artifacts, because nothing has been installed yet.
            if (!await verifier.VerifyEngineAsync(token).ConfigureAwait(false)) return TunnelOperationResult.Failed("EngineUntrusted");
            // The kill switch is installed before the engine is started; if that fails, the result
            // likewise carries no artifacts.
            if (!await routes.InstallPreConnectKillSwitchAsync(payload, token).ConfigureAwait(false))
                return TunnelOperationResult.Failed("KillSwitchUnavailable");

            await engine.InstallTunnelServiceAsync(verifier.EnginePath, BuildConfiguration(payload), token).ConfigureAwait(false);
            var service = await services.InspectExactAsync(ServiceName, token).ConfigureAwait(false);
            // The service must exist and run the verified engine binary; its name alone is not
            // enough.
            if (service is null || !verifier.IsExpectedService(service)) return TunnelOperationResult.Failed("EngineUntrusted", artifacts);

            AdapterSnapshot? adapter = null;
            // The probe stores its match in adapter as a side effect. SingleOrDefault throws if
            // two owned adapters carry the name with non-zero LUIDs, and the outer catch turns
            // that into InstallFailed.
            if (!await PollAsync(async () => (adapter = (await adapters.InventoryOwnedAsync(token).ConfigureAwait(false))
                    .SingleOrDefault(item => item.Name == AdapterName && item.Luid != 0)) is not null, token).ConfigureAwait(false) ||
                adapter is null)
                return TunnelOperationResult.Failed("AdapterMissing", artifacts);
            artifacts = artifacts with { AdapterLuid = adapter.Luid };

            if (!await routes.BindAndVerifyTunnelRoutesAsync(adapter.Luid, payload, token).ConfigureAwait(false))
                return TunnelOperationResult.Failed("RouteBindFailed", artifacts);
            if (!await PollAsync(() => dns.AreExpectedPresentAsync(adapter.Luid, token), token).ConfigureAwait(false))
                return TunnelOperationResult.Failed("DnsNotApplied", artifacts);
            // The firewall is checked once, not polled.
            if (!await firewall.AreExpectedPresentAsync(adapter.Luid, token).ConfigureAwait(false))
                return TunnelOperationResult.Failed("FirewallNotApplied", artifacts);
            // Polls until the engine reports a handshake within HandshakeFreshness. A null read,
            // such as an unavailable pipe, keeps polling until confirmTimeout runs out.
            if (!await PollAsync(async () => IsFresh(await engine.ReadLastHandshakeAsync(token).ConfigureAwait(false)), token).ConfigureAwait(false))
                return TunnelOperationResult.Failed("HandshakeFailed", artifacts);

            logger?.LogInformation("AmneziaWG tunnel {OperationId} confirmed.", operationId);
            return TunnelOperationResult.Installed(artifacts);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates. Any other exception becomes InstallFailed with whatever
            // artifacts were recorded, and only the exception's type name is logged.
            logger?.LogWarning("AmneziaWG install failed with {ExceptionType}.", exception.GetType().Name);
            return TunnelOperationResult.Failed("InstallFailed", artifacts);
        }
    }

    public async Task<TunnelObservation> ObserveAsync(TunnelArtifacts? artifacts, CancellationToken token)
    {
        var service = await services.InspectExactAsync(ServiceName, token).ConfigureAwait(false);
        var owned = await adapters.InventoryOwnedAsync(token).ConfigureAwait(false);
        var luid = artifacts?.AdapterLuid;
        // With a recorded LUID only that adapter counts; without one, any owned adapter does.
        var adapterPresent = luid is { } exact ? owned.Any(item => item.Luid == exact) : owned.Count > 0;
        // With a known LUID, route presence also requires the expected firewall rules; without
        // one, any owned route is enough.
        var routePresent = luid is { } bound
            ? await routes.AreExpectedPresentAsync(bound, token).ConfigureAwait(false) &&
              await firewall.AreExpectedPresentAsync(bound, token).ConfigureAwait(false)
            : await routes.AnyOwnedPresentAsync(token).ConfigureAwait(false);
        // The pipe is read only when the service is Running; otherwise the handshake is reported
        // false.
        var handshake = service is { State: ServiceRunState.Running } &&
            IsFresh(await engine.ReadLastHandshakeAsync(token).ConfigureAwait(false));
        return new TunnelObservation(service is not null, adapterPresent, routePresent, handshake, clock.UtcNow);
    }

    public async Task<TunnelOperationResult> ReconcileToCleanAsync(TunnelArtifacts? artifacts, CancellationToken token)
    {
        await services.StopAndDeleteExactAsync(ServiceName, token).ConfigureAwait(false);
        // If the service cannot be shown absent, the method stops here and the remaining removals
        // are skipped.
        if (!await services.WaitForAbsentAsync(ServiceName, token).ConfigureAwait(false))
            return TunnelOperationResult.Failed("ServiceNotRemoved", artifacts);
        await engine.RemoveConfigurationAsync(token).ConfigureAwait(false);
        // Every owned adapter is removed, not only the one with the recorded LUID.
        foreach (var adapter in await adapters.InventoryOwnedAsync(token).ConfigureAwait(false))
            await adapters.RemoveExactAsync(adapter, token).ConfigureAwait(false);
        // When no adapter was recorded, a null LUID is passed through to each removal.
        await routes.RemoveRecordedAsync(artifacts?.AdapterLuid, token).ConfigureAwait(false);
        await dns.RemoveRecordedAsync(artifacts?.AdapterLuid, token).ConfigureAwait(false);
        await firewall.RemoveRecordedAsync(artifacts?.AdapterLuid, token).ConfigureAwait(false);

        // Proof step: takes a fresh inventory and stops at the first leftover found.
        var left = await services.InspectExactAsync(ServiceName, token).ConfigureAwait(false) is not null ||
            (await adapters.InventoryOwnedAsync(token).ConfigureAwait(false)).Count > 0 ||
            await routes.AnyOwnedPresentAsync(token).ConfigureAwait(false) ||
            await dns.AnyOwnedPresentAsync(token).ConfigureAwait(false) ||
            await firewall.AnyOwnedPresentAsync(token).ConfigureAwait(false);
        return left ? TunnelOperationResult.Failed("CleanupNotProven", artifacts) : TunnelOperationResult.Clean(clock.UtcNow);
    }

    /// <summary>The AmneziaWG configuration file for the payload (wg-quick syntax plus the AWG obfuscation keys).</summary>
    public static string BuildConfiguration(ConnectPayload payload)
    {
        var text = new StringBuilder();
        text.Append("[Interface]\n");
        text.Append("PrivateKey = ").Append(payload.PrivateKeyBase64).Append('\n');
        // The assigned IPv4 is written as a /32, and the DNS and AllowedIPs lists are
        // comma-joined.
        text.Append("Address = ").Append(payload.AssignedIpv4).Append("/32\n");
        text.Append("DNS = ").Append(string.Join(", ", payload.Dns)).Append('\n');
        AppendNumber(text, "Jc", payload.Jc); AppendNumber(text, "Jmin", payload.Jmin); AppendNumber(text, "Jmax", payload.Jmax);
        AppendNumber(text, "S1", payload.S1); AppendNumber(text, "S2", payload.S2);
        // S3 and S4 are written only when non-zero, while every other numeric key is always
        // written.
        if (payload.S3 != 0) AppendNumber(text, "S3", payload.S3);
        if (payload.S4 != 0) AppendNumber(text, "S4", payload.S4);
        text.Append("H1 = ").Append(payload.H1).Append("\nH2 = ").Append(payload.H2)
            .Append("\nH3 = ").Append(payload.H3).Append("\nH4 = ").Append(payload.H4).Append("\n\n");
        text.Append("[Peer]\n");
        text.Append("PublicKey = ").Append(payload.ServerPublicKeyBase64).Append('\n');
        // A host containing ":" is bracketed, so 2001:db8::1 with port 51820 becomes
        // [2001:db8::1]:51820.
        var host = payload.EndpointHost.Contains(':') ? "[" + payload.EndpointHost + "]" : payload.EndpointHost;
        text.Append("Endpoint = ").Append(host).Append(':').Append(payload.EndpointPort.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("AllowedIPs = ").Append(string.Join(", ", payload.AllowedIps)).Append('\n');
        // The 25-second keepalive is fixed and is not taken from the payload.
        text.Append("PersistentKeepalive = 25\n");
        return text.ToString();
    }

    private static void AppendNumber(StringBuilder text, string name, int value) =>
        text.Append(name).Append(" = ").Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');

    /// <summary>
    /// A null or zero time is never fresh. A time in the future gives a negative age, which passes
    /// the 180-second test.
    /// </summary>
    private bool IsFresh(long? lastHandshakeUnixSeconds) =>
        lastHandshakeUnixSeconds is long seconds && seconds > 0 &&
        clock.UtcNow - DateTimeOffset.FromUnixTimeSeconds(seconds) <= HandshakeFreshness;

    private async Task<bool> PollAsync(Func<Task<bool>> probe, CancellationToken token)
    {
        // The deadline uses the wall clock, not the injected clock. The probe always runs at least
        // once, and a true on the first call returns without any delay.
        var deadline = DateTimeOffset.UtcNow + confirmTimeout;
        while (!await probe().ConfigureAwait(false))
        {
            if (DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(pollInterval, token).ConfigureAwait(false);
        }
        return true;
    }
}

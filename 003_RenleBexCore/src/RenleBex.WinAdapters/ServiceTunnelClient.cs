/*
 * Manages a tunnel's lifecycle by sending requests to a privileged service. Installs send a
 * connect request carrying either the full mapped configuration or a private key plus a signed
 * profile envelope. Status queries ask the service to confirm Running, and uninstall sends a
 * disconnect with a reconcile fallback. Each request carries a fresh Guid, and each reply must
 * report success, the expected status and no error code, or the call throws
 * TunnelInstallException. Install and uninstall are serialized by a one-slot semaphore, while two
 * flags kept under a lock record a confirmed connection and outstanding cleanup. A failed
 * uninstall leaves cleanup pending, which blocks any install until a later uninstall proves
 * cleanup.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenleBex.Privileged.Client;
using RenleBex.Privileged.Protocol;

namespace RenleBex.WinAdapters
{
/// <summary>
/// Request surface the tunnel client depends on; every call takes a request Guid and returns the
/// raw service reply, which ServiceTunnelClient validates itself.
/// </summary>
internal interface IServiceProtocolClient : IAsyncDisposable
{
    ValueTask<PrivilegedResponse> ConnectAsync(Guid id, ConnectPayload payload, CancellationToken token);
    ValueTask<PrivilegedResponse> DisconnectAsync(Guid id, CancellationToken token);
    ValueTask<PrivilegedResponse> StatusAsync(Guid id, CancellationToken token);
    ValueTask<PrivilegedResponse> ReconcileAsync(Guid id, CancellationToken token);
    ValueTask<PrivilegedResponse> ConnectTransportProfileAsync(Guid id, ConnectTransportProfilePayload payload, CancellationToken token);
}

/// <summary>
/// Production tunnel adapter mediated by the privileged Windows service. The
/// unprivileged GUI never receives tunnel primitives.
/// </summary>
internal sealed class ServiceTunnelClient : INativeServiceOwnedTunnel, INativeVpnTunnel, IAsyncDisposable
{
    /// <summary>
    /// Forwards each call and disposal unchanged to the wrapped PrivilegedServiceClient so it can
    /// be used through IServiceProtocolClient.
    /// </summary>
    private sealed class ProtocolClientAdapter : IServiceProtocolClient
    {
        private PrivilegedServiceClient inner;
        public ProtocolClientAdapter(PrivilegedServiceClient inner) { this.inner = inner; }
        public ValueTask<PrivilegedResponse> ConnectAsync(Guid id, ConnectPayload payload, CancellationToken token)
            => inner.ConnectAsync(id, payload, token);
        public ValueTask<PrivilegedResponse> DisconnectAsync(Guid id, CancellationToken token)
            => inner.DisconnectAsync(id, token);
        public ValueTask<PrivilegedResponse> StatusAsync(Guid id, CancellationToken token)
            => inner.StatusAsync(id, token);
        public ValueTask<PrivilegedResponse> ReconcileAsync(Guid id, CancellationToken token)
            => inner.ReconcileAsync(id, token);
        public ValueTask<PrivilegedResponse> ConnectTransportProfileAsync(Guid id, ConnectTransportProfilePayload payload, CancellationToken token)
            => inner.ConnectTransportProfileAsync(id, payload, token);
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }

    private IServiceProtocolClient client;
    /// <summary>
    /// Guards the two flags; it is held only while reading or writing them, never across an await.
    /// </summary>
    private readonly object sync;
    /// <summary>
    /// One slot, maximum one, so at most one install or uninstall runs at a time, including its
    /// awaited service calls.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate;
    /// <summary>
    /// Set at the start of every uninstall and cleared only once disconnect or reconcile is
    /// confirmed; while set, installs throw and status checks return null.
    /// </summary>
    private bool cleanupRequired;
    /// <summary>
    /// Becomes true only after the service confirms a connect, and is cleared as soon as an
    /// uninstall begins.
    /// </summary>
    private bool connected;

    public ServiceTunnelClient(IServiceProtocolClient client)
    {
        this.client = client;
        this.sync = new object();
        this.lifecycleGate = new SemaphoreSlim(1, 1);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static ServiceTunnelClient CreateDefault()
    {
        var fileTrust = new WindowsFileTrustPrimitives();
        // The trust policy file is expected next to the application binaries, with its signer read
        // from an environment variable.
        string policyPath = Path.Combine(AppContext.BaseDirectory, "installer-trust-policy.json");
        string configuredSigner = Environment.GetEnvironmentVariable("RENLEBEX_INSTALLER_POLICY_SIGNER") ?? string.Empty;
        var verifier = new ServerTrustVerifier(
            new WindowsServerProcessSource(),
            new WindowsServiceRegistrationSource(),
            new WindowsPrivilegedPathVerifier(),
            new SignedPolicyManifestSource(policyPath, configuredSigner, fileTrust),
            new WindowsArtifactTrustVerifier(fileTrust));
        return new ServiceTunnelClient(new ProtocolClientAdapter(
            new PrivilegedServiceClient(new WindowsNamedPipeConnector(), verifier, null, null)));
    }

    public async Task InstallAndStartAsync(TunnelConfig config, CancellationToken ct)
    {
        await lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked while holding the gate, so no uninstall can set the flag between this check
            // and the connect request.
            lock (sync) { if (cleanupRequired) throw new TunnelInstallException("Privileged cleanup is required before reconnect."); }
            PrivilegedResponse response = await client.ConnectAsync(Guid.NewGuid(), Map(config), ct).ConfigureAwait(false);
            // All three conditions must hold; for example, Success true with any status other than
            // Connected still throws, and connected keeps its previous value.
            if (!response.Success || response.Status != PrivilegedStatus.Connected || response.ErrorCode != PrivilegedErrorCode.None)
            {
                throw new TunnelInstallException("Privileged service did not confirm Connected.", errorCode: response.ErrorCode.ToString());
            }
            lock (sync) connected = true;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public async Task InstallAndStartProfileAsync(TunnelConfig config, string signedEnvelopeJson, CancellationToken ct)
    {
        // Rejected before waiting on the gate, so a null, empty or whitespace envelope fails
        // without contacting the service.
        if (string.IsNullOrWhiteSpace(signedEnvelopeJson))
            throw new TunnelInstallException("A signed transport profile is required.", errorCode: "ProfileMissing");
        await lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (sync) { if (cleanupRequired) throw new TunnelInstallException("Privileged cleanup is required before reconnect."); }
            PrivilegedResponse response = await client.ConnectTransportProfileAsync(
                Guid.NewGuid(),
                new ConnectTransportProfilePayload(config.PrivateKeyBase64, signedEnvelopeJson),
                ct).ConfigureAwait(false);
            if (!response.Success || response.Status != PrivilegedStatus.Connected || response.ErrorCode != PrivilegedErrorCode.None)
                throw new TunnelInstallException("Privileged service did not confirm a service-owned transport.", errorCode: response.ErrorCode.ToString());
            lock (sync) connected = true;
        }
        finally { lifecycleGate.Release(); }
    }

    /// <summary>
    /// Both public status methods delegate to StatusCoreAsync and return its result.
    /// </summary>
    public async Task<TunnelPeerStatus?> AwaitHandshakeAsync(string serverPublicKeyBase64, TimeSpan timeout, CancellationToken ct)
        => await StatusCoreAsync(ct).ConfigureAwait(false);

    public Task<TunnelPeerStatus?> TryGetPeerStatusAsync(string serverPublicKeyBase64, CancellationToken ct)
        => StatusCoreAsync(ct);

    private async Task<TunnelPeerStatus?> StatusCoreAsync(CancellationToken ct)
    {
        // Returns null without contacting the service when no connect was confirmed or cleanup is
        // pending. It does not take the lifecycle gate, so it can run during an install or
        // uninstall.
        lock (sync) { if (!connected || cleanupRequired) return null; }
        PrivilegedResponse response = await client.StatusAsync(Guid.NewGuid(), ct).ConfigureAwait(false);
        // Expects Running here, not Connected; the error code packs both values, for example
        // "Status-Disconnected-None".
        if (!response.Success || response.Status != PrivilegedStatus.Running || response.ErrorCode != PrivilegedErrorCode.None)
            throw new TunnelInstallException("Privileged service did not confirm Running.", errorCode: $"Status-{response.Status}-{response.ErrorCode}");
        // Built from the current UTC time in Unix seconds and two zeros, not from data in the
        // service reply.
        return new TunnelPeerStatus(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 0, 0);
    }

    public async Task UninstallAsync(CancellationToken ct = default)
    {
        await lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Both flags change before any service call, so if both calls below fail,
            // cleanupRequired stays set and blocks reconnects.
            lock (sync) { connected = false; cleanupRequired = true; }
            PrivilegedResponse? response = null;
            // Uses CancellationToken.None so the caller's token cannot abort cleanup once the gate
            // is held; a thrown exception is swallowed and handled like a failed reply.
            try { response = await client.DisconnectAsync(Guid.NewGuid(), CancellationToken.None).ConfigureAwait(false); }
            catch { }
            if (response is null ||
                !response.Success ||
                response.Status != PrivilegedStatus.Disconnected ||
                response.ErrorCode != PrivilegedErrorCode.None)
            {
                // Fallback path: reconcile must report Clean. If it also fails or throws, the
                // method throws with cleanupRequired still true.
                PrivilegedResponse? reconciled = null;
                try { reconciled = await client.ReconcileAsync(Guid.NewGuid(), CancellationToken.None).ConfigureAwait(false); }
                catch { }
                if (reconciled is null ||
                    !reconciled.Success ||
                    reconciled.Status != PrivilegedStatus.Clean ||
                    reconciled.ErrorCode != PrivilegedErrorCode.None)
                {
                    throw new TunnelInstallException("Privileged service could not prove cleanup.");
                }
            }
            // Reached only after disconnect or reconcile confirmed cleanup.
            lock (sync) cleanupRequired = false;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public ValueTask DisposeAsync() => client.DisposeAsync();

    /// <summary>
    /// Passes the fields in ConnectPayload's positional order, turning the comma-separated Dns and
    /// AllowedIps strings into arrays.
    /// </summary>
    private static ConnectPayload Map(TunnelConfig config)
        => new(config.PrivateKeyBase64,
            config.ServerPublicKeyBase64,
            config.AssignedVpnIp,
            Split(config.Dns),
            config.EndpointHost,
            config.EndpointPort,
            Split(config.AllowedIps),
            config.Jc,
            config.Jmin,
            config.Jmax,
            config.S1,
            config.S2,
            config.S3,
            config.S4,
            config.H1,
            config.H2,
            config.H3,
            config.H4);

    private static System.Collections.Immutable.ImmutableArray<string> Split(string value)
        => System.Collections.Immutable.ImmutableArray.ToImmutableArray(
            value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
}
}

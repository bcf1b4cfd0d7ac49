/*
 * Runs one Windows VPN connection as a single immutable state record that callers read through
 * Current and receive through StateChanged. Every mutation happens under one lock and is queued to
 * a bounded channel, and a single background worker delivers each queued snapshot to the handlers.
 * Connect takes these steps in order: it loads the server catalog, can run a measured gaming-node
 * selection, enrolls and provisions the device, installs the tunnel, waits for a handshake and
 * then starts a one-second metrics poller. An incrementing owner counter fences late results: each
 * connect, disconnect and disposal takes a new id, and older work may commit only while its id is
 * still current. A one-slot semaphore keeps tunnel install and uninstall phases from overlapping,
 * and a failed uninstall blocks new connects until a later uninstall succeeds.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using RenleBex.Core;
using RenleBex.Core.Gaming;
using NSec.Cryptography;

namespace RenleBex.WinAdapters;

/// <summary>
/// Public calls are counted so that disposal can wait for them to unwind. After disposal starts,
/// every admitted entry point throws ObjectDisposedException.
/// </summary>
public sealed class NativeAmneziaWgVpnRepository : IVpnRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Passed to AwaitHandshakeAsync on both install paths. A null status after this wait sends
    /// connect to uninstall and then to the handshake-timeout error.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// With DropOldest, a full queue discards its oldest snapshot so that TryWrite still succeeds
    /// while the writer is open. A slow observer can miss intermediate states, but it still
    /// receives the newest state.
    /// </summary>
    private const int PublicationCapacity = 32;

    /// <summary>
    /// Holds, per thread, the repositories whose handler is running on that thread right now.
    /// DisposeAsync checks it to avoid awaiting the worker that is currently executing the caller,
    /// which could never complete.
    /// </summary>
    [ThreadStatic]
    private static Stack<NativeAmneziaWgVpnRepository>? publicationStack;

    /// <summary>
    /// These texts are committed to ErrorMessage. In every failure branch, CleanupFailedMessage
    /// replaces the specific text when the following uninstall fails.
    /// </summary>
    private const string NotAuthenticatedMessage = "Sign in before starting a secure connection.";
    private const string ProvisioningFailedMessage = "Could not provision this device. Check your connection and try again.";
    private const string ServerCatalogFailedMessage = "Could not load VPN locations. Connecting is blocked until the catalog is available.";
    private const string DeviceRevokedMessage = "This device's access was revoked. Click Connect again to enroll it as a new device.";
    private const string SessionExpiredMessage = "Your session expired. Sign in again to reconnect.";
    private const string TunnelFailedMessage = "Could not establish the secure tunnel. The RenleBex VPN engine failed integrity or startup checks.";
    private const string UnexpectedFailureMessage = "RenleBex blocked the connection after an unexpected local security or runtime failure.";
    private const string CleanupFailedMessage = "RenleBex could not prove that the VPN service stopped. Network state remains blocked until cleanup succeeds.";
    private const string HandshakeTimeoutMessage = "Connected to the server but no handshake was confirmed in time.";

    private readonly INativeVpnCredentials credentials;
    private readonly INativeVpnApi api;
    private readonly INativeVpnTunnel tunnel;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly IMonotonicClock monotonicClock;
    private readonly IGamingAccelerationCoordinator? gamingCoordinator;
    /// <summary>
    /// Guards current, stateOwner, activeConnection, the metrics fields, disposed, cleanupRequired,
    /// activeGamingSessionId and the public-operation counter. No await happens while it is held.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Lease shared by connect (held from the catalog load through the tunnel outcome), disconnect
    /// (held around uninstall) and disposal. Because of it, a new install can never begin while an
    /// earlier owner is still being torn down.
    /// </summary>
    private readonly SemaphoreSlim terminalOperation = new(1, 1);
    /// <summary>
    /// Many threads write while holding stateLock, and only the publication worker reads.
    /// SingleReader therefore matches RunPublicationWorkerAsync being the only consumer.
    /// </summary>
    private readonly Channel<HomeState> publications = Channel.CreateBounded<HomeState>(new BoundedChannelOptions(PublicationCapacity)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest
    });
    /// <summary>
    /// Completes only after the writer is completed during disposal and every remaining queued
    /// snapshot has been delivered.
    /// </summary>
    private readonly Task publicationWorker;
    /// <summary>
    /// Always replaced with a new record and never mutated in place. A reference read under the
    /// lock is therefore a consistent snapshot.
    /// </summary>
    private HomeState current;
    /// <summary>
    /// Token source of the connect attempt in progress. Disconnect and disposal take it out under
    /// the lock and cancel it outside the lock.
    /// </summary>
    private CancellationTokenSource? activeConnection;
    /// <summary>
    /// Paired with metricsTask; both are swapped or cleared together under the lock, so they always
    /// describe the same poller.
    /// </summary>
    private CancellationTokenSource? metricsCancellation;
    private Task? metricsTask;
    /// <summary>
    /// Monotonic timestamp taken at handshake confirmation. The metrics poller measures SessionTime
    /// from it.
    /// </summary>
    private long connectedAtTimestamp;
    /// <summary>
    /// Generation counter for state ownership. For example, connect takes id 5, a disconnect then
    /// increments it to 6, and every later CommitOwned(5, …) from that connect returns false.
    /// </summary>
    private long stateOwner;
    /// <summary>
    /// Set once by DisposeAsync and never cleared. ThrowIfDisposedLocked and EnqueueLocked read it.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// The first DisposeAsync stores its completion task here, and any repeated call returns that
    /// same task.
    /// </summary>
    private Task? disposalTask;
    /// <summary>
    /// Starts already completed, so that disposing with no public call in flight does not wait. A
    /// fresh incomplete signal is created whenever the counter goes from 0 to 1.
    /// </summary>
    private TaskCompletionSource operationsDrained = CompletedSignal();
    private int activePublicOperations;
    /// <summary>
    /// True after any uninstall failure and false after any success. While it is true, connect
    /// publishes an error instead of starting.
    /// </summary>
    private bool cleanupRequired;
    /// <summary>
    /// Assigned only after the Connected commit succeeds. Connect's finally compares against it to
    /// decide whether its reflector session is handed over or must be terminated.
    /// </summary>
    private string? activeGamingSessionId;

    // Windows builds its own repository in production. The transport library
    // deliberately contains zero UI and native Windows service code.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public NativeAmneziaWgVpnRepository(string? baseUrl = null)
        : this(baseUrl, ServiceTunnelClient.CreateDefault())
    {
    }

    // The production graph over a given privileged tunnel.
    internal NativeAmneziaWgVpnRepository(string? baseUrl, INativeVpnTunnel tunnel)
    {
        // One credential store instance is shared by the credentials adapter, the API client and
        // the plan revision gate, so all three observe the same session and device identity.
        var secureCredentials = new SecureCredentialStore();
        credentials = new NativeVpnCredentials(secureCredentials);
        // A null baseUrl selects the client constructor that takes no URL, so that client chooses
        // the endpoint itself.
        var client = baseUrl is null
            ? new RenleBexApiClient(secureCredentials)
            : new RenleBexApiClient(secureCredentials, baseUrl);
        api = new NativeVpnApi(client);
        // Reading the installed trust or key files can fail. The filtered catch leaves the
        // coordinator null, which makes enabling gaming throw and makes a gaming-enabled connect
        // fail.
        try
        {
            // This is the only Windows construction site for gaming selection.
            // Mobile repositories compile against the same contract but cannot
            // reference this assembly or create Windows firewall/process state.
            gamingCoordinator = new GamingAccelerationCoordinator(
                controlPlane: client,
                knownNodeResolver: InstalledProbePlanTrust.Load(AppContext.BaseDirectory),
                planRevisionGate: new CredentialProbePlanRevisionGate(secureCredentials),
                diagnosticsSource: new OwnedReflectorDiagnosticsSource());
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            InvalidDataException or System.Security.Cryptography.CryptographicException or
            System.Text.Json.JsonException or FormatException)
        {
            // A malformed installed trust document or unreadable installed
            // identity/key state invalidates only gaming eligibility. General
            // VPN and account startup remain usable because both services are
            // independently ACL-secured and the probe path fails closed.
            gamingCoordinator = null;
        }
        this.tunnel = tunnel;
        // Production uses the real Task.Delay. The injectable constructor can substitute a
        // controllable delay for the metrics loop.
        delay = Task.Delay;
        monotonicClock = StopwatchMonotonicClock.Instance;
        // A signed-out user starts with AuthenticationRequired, so the UI can ask for sign-in
        // before any connect attempt.
        current = HomeState.Empty with { AccessRequirement = InitialAccessRequirement() };
        // Started last because the worker reads the channel and StateChanged. Every field it
        // depends on is already assigned at this point.
        publicationWorker = RunPublicationWorkerAsync();
    }

    /// <summary>
    /// Dependency-injected construction. A null delay or clock falls back to Task.Delay and the
    /// stopwatch clock, and a null coordinator disables gaming acceleration entirely.
    /// </summary>
    internal NativeAmneziaWgVpnRepository(
        INativeVpnCredentials credentials,
        INativeVpnApi api,
        INativeVpnTunnel tunnel,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IMonotonicClock? monotonicClock = null,
        IGamingAccelerationCoordinator? gamingCoordinator = null)
    {
        this.credentials = credentials;
        this.api = api;
        this.tunnel = tunnel;
        this.delay = delay ?? Task.Delay;
        this.monotonicClock = monotonicClock ?? StopwatchMonotonicClock.Instance;
        this.gamingCoordinator = gamingCoordinator;
        current = HomeState.Empty with { AccessRequirement = InitialAccessRequirement() };
        publicationWorker = RunPublicationWorkerAsync();
    }

    public HomeState Current
    {
        get
        {
            lock (stateLock)
            {
                // Returning the reference under the lock is enough, because the record is replaced
                // and never modified after publication.
                return current;
            }
        }
    }

    /// <summary>
    /// Raised only from the publication worker, never on the thread that changed the state.
    /// Exceptions thrown by handlers are swallowed there.
    /// </summary>
    public event EventHandler<HomeState>? StateChanged;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Registration happens before ConnectCoreAsync runs, so a disposal that starts afterwards
        // waits for this whole attempt to unwind.
        return RunRegisteredAsync(() => ConnectCoreAsync(cancellationToken));
    }

    public Task LoadServerCatalogAsync(CancellationToken cancellationToken = default)
    {
        return RunRegisteredAsync(() => LoadServerCatalogCoreAsync(cancellationToken, publish: true));
    }

    /// <summary>
    /// With publish true, the user-driven refresh merges the catalog into the current state. With
    /// publish false, connect uses it, and the catalog is applied only if the attempt is still
    /// Connecting.
    /// </summary>
    private async Task LoadServerCatalogCoreAsync(CancellationToken cancellationToken, bool publish)
    {
        var catalog = await api.GetVpnServersAsync(cancellationToken).ConfigureAwait(false);
        // Rejects a null catalog or any server whose id is null, empty or "automatic", because
        // SelectionSummary uses "automatic" as the id for no selection. The ApiException 502
        // routes a connect into the provisioning-failure path.
        if (catalog is null || catalog.Any(static server => server.Id is null or "" or "automatic"))
        {
            throw new ApiException(502, "VPN server catalog is invalid");
        }

        // Built from Empty, so this snapshot starts with no metrics, gaming measurements, error
        // text or selection until they are copied in.
        var snapshot = HomeState.Empty with
        {
            AccessRequirement = InitialAccessRequirement(),
            Servers = catalog,
            IsServerCatalogLoaded = true,
            ServerCatalogError = null
        };
        if (!publish)
        {
            lock (stateLock)
            {
                ThrowIfDisposedLocked();
                // When a disconnect or another owner has already moved the state away from
                // Connecting, the catalog is dropped silently. The connect later fails its own
                // ownership checks.
                if (current.ConnectionState != ConnectionState.Connecting)
                {
                    return;
                }

                // Carries over the connection state and the user's choices. Error text, metrics
                // and gaming measurements all come from Empty, so each attempt starts without
                // stale values.
                snapshot = snapshot with
                {
                    ConnectionState = current.ConnectionState,
                    SmartRouteEnabled = current.SmartRouteEnabled,
                    SelectedServerId = current.SelectedServerId,
                    SelectedServer = current.SelectedServer,
                    GamingAccelerationEnabled = current.GamingAccelerationEnabled
                };
                current = snapshot;
                EnqueueLocked(current);
            }

            DrainPublications();
            return;
        }

        // Catalog refreshes (every Home/Settings visit) keep the connection and choices.
        Update(state => state with
        {
            AccessRequirement = snapshot.AccessRequirement,
            Servers = catalog,
            IsServerCatalogLoaded = true,
            ServerCatalogError = null
        });
    }

    public void SelectServer(string? serverId)
    {
        // Validates and commits in one lock section, so the catalog checked here is the one stored
        // with the selection.
        RunRegistered(() =>
        {
            lock (stateLock)
            {
                ThrowIfDisposedLocked();
                if (!current.IsServerCatalogLoaded || current.Servers is null)
                {
                    throw new InvalidOperationException("The VPN server catalog has not been loaded.");
                }

                // The location may change only while Disconnected or Error. Connecting, Connected
                // and Disconnecting all reject the call.
                if (current.ConnectionState is not (ConnectionState.Disconnected or ConnectionState.Error))
                {
                    throw new InvalidOperationException("The VPN location cannot change during a connection operation.");
                }

                // Null always passes and means automatic selection. A non-null id must exist in
                // the loaded catalog and be marked Available.
                if (serverId is not null &&
                    !current.Servers.Any(server => server.Id == serverId && server.Available))
                {
                    throw new ArgumentException("The selected VPN server is unavailable or unknown.", nameof(serverId));
                }

                current = current with
                {
                    SelectedServerId = serverId,
                    SelectedServer = SelectionSummary(current.Servers, serverId),
                    ErrorMessage = null
                };
                EnqueueLocked(current);
            }

            DrainPublications();
        });
    }

    /// <summary>
    /// Null yields the synthetic automatic entry. Otherwise Single throws when the id is absent or
    /// duplicated, so callers validate the id against the catalog first.
    /// </summary>
    private static ServerSummary SelectionSummary(IEnumerable<VpnServer> servers, string? serverId)
    {
        if (serverId is null)
        {
            return new ServerSummary("automatic", "Automatic (recommended)", null, null, false);
        }
        var selected = servers.Single(item => item.Id == serverId);
        return new ServerSummary(selected.Id, selected.DisplayName, selected.CountryCode, null, false);
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource? mine = null;
        long operationId = 0;

        // Exactly one of four outcomes applies: a cleanup-blocked error, a sign-in error, a silent
        // duplicate, or taking ownership. Only the last one assigns mine.
        lock (stateLock)
        {
            ThrowIfDisposedLocked();
            // A previous uninstall failed, so the tunnel state is unknown. Connecting is refused
            // until a disconnect or disposal uninstalls successfully.
            if (cleanupRequired)
            {
                current = current with
                {
                    ConnectionState = ConnectionState.Error,
                    ErrorMessage = CleanupFailedMessage
                };
                EnqueueLocked(current);
            }
            else if (!credentials.IsAuthenticated)
            {
                current = current with
                {
                    ConnectionState = ConnectionState.Error,
                    AccessRequirement = AccessRequirement.AuthenticationRequired,
                    ErrorMessage = NotAuthenticatedMessage
                };
                EnqueueLocked(current);
            }
            else if (current.ConnectionState is ConnectionState.Connecting or
                     ConnectionState.Connected or ConnectionState.Disconnecting)
            {
                // Already in progress: ignore the duplicate click.
            }
            else
            {
                // The new id makes any still-running earlier connect or metrics poller lose its
                // later commits.
                operationId = ++stateOwner;
                mine = new CancellationTokenSource();
                activeConnection = mine;
                current = current with
                {
                    ConnectionState = ConnectionState.Connecting,
                    AccessRequirement = AccessRequirement.None,
                    ErrorMessage = null
                };
                EnqueueLocked(current);
            }
        }

        DrainPublications();
        // The early-outcome branches have already published their state, so nothing else runs for
        // them.
        if (mine is null) return;

        using var ownedConnection = mine;
        // Cancels when either a disconnect or disposal cancels mine, or the caller cancels its own
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(mine.Token, cancellationToken);

        // Lets the finally release the semaphore only after a successful acquire. The cancel path
        // also skips uninstall when this attempt never acquired it.
        var terminalLeaseHeld = false;
        string? gamingSessionId = null;
        // Groups every diagnostic event of this attempt, and diagnosticSequence numbers them 0, 1,
        // 2 in the order they are sent.
        var connectionId = Guid.NewGuid().ToString("N");
        var diagnosticSequence = 0;
        // Stays null until provisioning succeeds or an ApiException handler reads the stored id,
        // and diagnostics are skipped while it is null.
        long? deviceId = null;
        var normalizedServerId = "automatic";
        var attemptStartedAt = monotonicClock.GetTimestamp();
        try
        {
            // Waits for any disconnect or disposal that is still uninstalling. A cancel arriving
            // during this wait goes to the cancel path with terminalLeaseHeld still false.
            await terminalOperation.WaitAsync(linked.Token);
            terminalLeaseHeld = true;
            // Fetches a fresh catalog on every attempt. It changes nothing if the attempt is no
            // longer Connecting.
            await LoadServerCatalogCoreAsync(linked.Token, publish: false);
            var selection = Current.SelectedServerId;
            var catalog = Current.Servers;
            // A location chosen earlier must still be listed and Available in the freshly loaded
            // catalog.
            if (catalog is null || (selection is not null && !catalog.Any(server => server.Id == selection && server.Available)))
            {
                throw new ApiException(502, "VPN server selection is invalid");
            }

            GamingNodeSelectionDecision? gamingDecision = null;
            long gamingDeviceId = 0;
            if (Current.GamingAccelerationEnabled)
            {
                // Gaming was enabled while the coordinator existed, but this guard keeps a null
                // coordinator from being dereferenced.
                if (gamingCoordinator is null)
                {
                    throw new InvalidOperationException("Gaming acceleration is unavailable.");
                }

                // Inside the normal provisioning operation for connected-node
                // flow control; a separate zero-choice attempt, never automatic
                // VPN degradation. Terminalize only the auditable reflector
                // owner before requesting the replacement attempt.
                gamingDeviceId = await EnsureDeviceIdAsync(linked.Token).ConfigureAwait(false);
                // A session id persisted by an earlier gaming attempt is terminated first, and the
                // persisted value is cleared only when termination returns without throwing.
                if (credentials.GamingSessionId is { } priorGamingSessionId)
                {
                    await gamingCoordinator.TerminateAsync(
                        gamingDeviceId,
                        priorGamingSessionId,
                        linked.Token).ConfigureAwait(false);
                    credentials.GamingSessionId = null;
                }

                gamingSessionId = Guid.NewGuid().ToString("N");
                // A token refresh/reflector-device handoff can invalidate a
                // persisted tunnel identity after /ensure and before reflector
                // registration. Measure once with the freshly registered key,
                // then retry only that setup race. Stop/revocation/cancellation
                // remain immediate; the retry channel is never a selection path.
                for (var measurementAttempt = 0; ; measurementAttempt++)
                {
                    try
                    {
                        gamingDecision = await gamingCoordinator.SelectAndLockAsync(
                            gamingDeviceId,
                            gamingSessionId,
                            linked.Token).ConfigureAwait(false);
                        break;
                    }
                    catch (ApiException exception) when (
                        measurementAttempt == 0 &&
                        IsConfirmedStaleGamingIdentity(exception))
                    {
                        credentials.ClearDeviceIdentity();
                        gamingDeviceId = await EnsureDeviceIdAsync(linked.Token).ConfigureAwait(false);
                        gamingSessionId = Guid.NewGuid().ToString("N");
                    }
                }

                // Persist ownership before broker validation or any network IO.
                // Only tokenless service cleanup may run under the already-owned
                // terminal lock; a network setup race must not leave a live
                // owner that the next Stop can no longer prove ended.
                credentials.GamingSessionId = gamingSessionId;
                // The measured winner replaces whatever location the user selected for the rest of
                // this attempt.
                selection = gamingDecision.ServerId;
                // A winner missing from the catalog fails as InvalidDataException, which reaches
                // the general handler and its unexpected-failure message.
                if (!catalog.Any(server => server.Id == selection && server.Available))
                {
                    throw new InvalidDataException("Measured gaming winner is absent from the fresh VPN catalog.");
                }

                lock (stateLock)
                {
                    // Superseded by a disconnect or disposal: throwing cancellation routes this
                    // attempt to the cancel path instead of publishing the measurements.
                    if (stateOwner != operationId)
                    {
                        throw new OperationCanceledException(linked.Token);
                    }

                    // Microsecond measurements are shown as rounded milliseconds; for example,
                    // 23,600 µs gives 23.6 and is displayed as 24 ms. The checked casts throw
                    // OverflowException past the int range, and that exception reaches the general
                    // handler.
                    current = current with
                    {
                        SelectedServerId = selection,
                        SelectedServer = SelectionSummary(catalog, selection),
                        GamingSelectionStatus = $"Measured route locked: {selection}",
                        GamingLossBasisPoints = gamingDecision.Measurement.LossBasisPoints,
                        GamingP95LatencyMs = checked((int)Math.Round(gamingDecision.Measurement.P95RttMicroseconds / 1000.0)),
                        GamingJitterMs = checked((int)Math.Round(gamingDecision.Measurement.JitterMicroseconds / 1000.0))
                    };
                    EnqueueLocked(current);
                }
                DrainPublications();
            }

            // The ordinary path enrolls and retries once on a stale identity. The gaming path
            // already ensured the device id and provisions directly against the measured server.
            var peer = gamingDecision is null
                ? await EnrollAndProvisionAsync(linked.Token)
                : await api.ProvisionDeviceAsync(gamingDeviceId, selection!, linked.Token).ConfigureAwait(false);
            if (gamingDecision is not null)
            {
                // The signed profile must name the same server that won the measurement; otherwise
                // the attempt fails before any tunnel install.
                RequireGamingWinnerBinding(peer, selection!);
            }
            // Read after enrollment, because EnsureDeviceIdAsync stores the id in the credentials.
            deviceId = credentials.DeviceId;
            // The diagnostic label falls back to "automatic" when neither the gaming winner nor a
            // user selection exists.
            normalizedServerId = selection ?? Current.SelectedServerId ?? "automatic";

            // Reports successful provisioning as sequence 0.
            await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                connectionId,
                diagnosticSequence++,
                normalizedServerId,
                "auto",
                "provision",
                "succeeded",
                null,
                ElapsedMilliseconds(attemptStartedAt),
                AppVersion()));

            // The private key comes from the persisted device key pair, and every other tunnel
            // value comes from the provisioned peer.
            var config = new TunnelConfig(
                EnsureKeyPair().priv,
                peer.AssignedVpnIp,
                peer.Dns,
                peer.Jc,
                peer.Jmin,
                peer.Jmax,
                peer.S1,
                peer.S2,
                peer.S3,
                peer.S4,
                peer.H1,
                peer.H2,
                peer.H3,
                peer.H4,
                peer.ServerPublicKey,
                peer.EndpointHost,
                peer.EndpointPort,
                peer.AllowedIps);

            var tunnelStartedAt = monotonicClock.GetTimestamp();
            TunnelPeerStatus? status;
            // The signed-profile path is taken only when the tunnel also implements
            // INativeServiceOwnedTunnel. Otherwise the raw config is installed even if a profile
            // was returned.
            if (peer.SignedTransportProfileJson is not null &&
                tunnel is INativeServiceOwnedTunnel profileSink)
            {
                // The service revalidates this exact bounded document before
                // WireGuard sees any server material. A raw config cannot use
                // this sink, so unsigned transport parameters cannot be silently
                // replayed as if a lost profile had been applied.
                await profileSink.InstallAndStartProfileAsync(
                    config,
                    peer.SignedTransportProfileJson,
                    linked.Token).ConfigureAwait(false);
                status = await tunnel.AwaitHandshakeAsync(
                    peer.ServerPublicKey,
                    HandshakeTimeout,
                    linked.Token).ConfigureAwait(false);
            }
            else
            {
                await tunnel.InstallAndStartAsync(config, linked.Token);
                status = await tunnel.AwaitHandshakeAsync(
                    peer.ServerPublicKey,
                    HandshakeTimeout,
                    linked.Token);
            }
            // A cancellation arriving after the handshake wait returned is still treated as a
            // cancel and uninstalls the tunnel.
            linked.Token.ThrowIfCancellationRequested();

            // A null status means no handshake was confirmed within HandshakeTimeout.
            if (status is not null)
            {
                connectedAtTimestamp = monotonicClock.GetTimestamp();
                var setupMetrics = ConnectionMetricPolicy.FromConfirmedSetup(
                    monotonicClock.GetElapsedTime(tunnelStartedAt),
                    status);
                // Connected is committed only if this attempt still owns the state and the
                // caller's own token is not cancelled. Cancellation by a disconnect is already
                // fenced by the owner change.
                if (!CommitOwned(
                        operationId,
                        snapshot => snapshot with
                        {
                            ConnectionState = ConnectionState.Connected,
                            SelectedServer = SelectionSummary(catalog, selection) with
                            {
                                LatencyMs = setupMetrics.LatencyMs
                            },
                            Metrics = setupMetrics,
                            ErrorMessage = null
                        },
                        mustRemainActive: cancellationToken))
                {
                    // The caller cancelled at the last moment, so the tunnel is removed again. The
                    // follow-up commit still needs the same owner id to take effect.
                    var cancelledCleanly = await TryUninstallAsync();
                    CommitOwned(
                        operationId,
                        snapshot => snapshot with
                        {
                            ConnectionState = cancelledCleanly ? ConnectionState.Disconnected : ConnectionState.Error,
                            ErrorMessage = cancelledCleanly ? null : CleanupFailedMessage
                        });
                    return;
                }

                // Publishing the session id under the lock tells the finally below not to
                // terminate it. From then on, disconnect ends the session instead.
                if (gamingSessionId is not null)
                {
                    // The VPN is confirmed usable, and this owner has not
                    // been superseded. Publish ownership before leaving the
                    // operation so Disconnect/disposal/sign-out can end the
                    // reflector session without children/IP state.
                    lock (stateLock) activeGamingSessionId = gamingSessionId;
                }

                // Starts polling only after the Connected commit; StartMetricsRefresh rechecks
                // ownership itself.
                StartMetricsRefresh(operationId, peer.ServerPublicKey);

                await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                    connectionId,
                    diagnosticSequence++,
                    normalizedServerId,
                    "auto",
                    "connected",
                    "succeeded",
                    null,
                    ElapsedMilliseconds(attemptStartedAt),
                    AppVersion()));
            }
            else
            {
                // Uninstalls before recording the diagnostic, so the error text reflects whether
                // cleanup actually succeeded.
                var cleanedAfterTimeout = await TryUninstallAsync();

                await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                    connectionId,
                    diagnosticSequence++,
                    normalizedServerId,
                    "auto",
                    "connected",
                    "failed",
                    "HandshakeTimeout",
                    ElapsedMilliseconds(attemptStartedAt),
                    AppVersion()));

                CommitOwned(
                    operationId,
                    snapshot => snapshot with
                    {
                        ConnectionState = ConnectionState.Error,
                        ErrorMessage = cleanedAfterTimeout ? HandshakeTimeoutMessage : CleanupFailedMessage
                    });
            }
        }
        catch (OperationCanceledException)
        {
            // Records the cancel even when no device id is known yet; in that case the call
            // returns without sending anything.
            await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                connectionId,
                diagnosticSequence++,
                normalizedServerId,
                "auto",
                "connected",
                "cancelled",
                null,
                ElapsedMilliseconds(attemptStartedAt),
                AppVersion()));
            // If the lease was never acquired, this attempt installed nothing, so the cancel
            // counts as clean without calling uninstall.
            var cancelledCleanly = !terminalLeaseHeld || await TryUninstallAsync();
            CommitOwned(
                operationId,
                snapshot => snapshot with
                {
                    ConnectionState = cancelledCleanly ? ConnectionState.Disconnected : ConnectionState.Error,
                    ErrorMessage = cancelledCleanly ? null : CleanupFailedMessage
                });
        }
        catch (ApiException exception)
        {
            // Enrollment may have stored a device id before provisioning failed, so the failure
            // can still be reported against that device.
            deviceId ??= credentials.DeviceId;
            await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                connectionId,
                diagnosticSequence++,
                normalizedServerId,
                "none",
                "provision",
                "failed",
                $"Api{exception.StatusCode}",
                ElapsedMilliseconds(attemptStartedAt),
                AppVersion()));
            // No uninstall happens here, because API failures occur before the tunnel install
            // step.
            HandleProvisioningFailure(operationId, exception);
        }
        catch (TunnelInstallException exception)
        {
            // The native error code is sanitized for telemetry, while TunnelFailureMessage shows
            // the raw code to the user.
            await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                connectionId,
                diagnosticSequence++,
                normalizedServerId,
                "auto",
                "connected",
                "failed",
                NormalizeDiagnosticError(exception.ErrorCode),
                ElapsedMilliseconds(attemptStartedAt),
                AppVersion()));
            var cleanedAfterFailure = await TryUninstallAsync();
            CommitOwned(
                operationId,
                snapshot => snapshot with
                {
                    ConnectionState = ConnectionState.Error,
                    ErrorMessage = cleanedAfterFailure ? TunnelFailureMessage(exception.ErrorCode) : CleanupFailedMessage
                });
        }
        catch (Exception exception)
        {
            // Writes the full exception only when the developer diagnostics variable names a file.
            WriteConnectionDiagnostic(exception);
            await TryRecordTransportDiagnosticAsync(deviceId, new TransportDiagnosticEvent(
                connectionId,
                diagnosticSequence++,
                normalizedServerId,
                "auto",
                "connected",
                "failed",
                "UnexpectedFailure",
                ElapsedMilliseconds(attemptStartedAt),
                AppVersion()));
            var cleanedAfterUnexpected = await TryUninstallAsync();
            CommitOwned(
                operationId,
                snapshot => snapshot with
                {
                    ConnectionState = ConnectionState.Error,
                    ErrorMessage = cleanedAfterUnexpected ? UnexpectedFailureMessage : CleanupFailedMessage
                });
        }
        finally
        {
            // Every attempt that created a gaming session id ends here, including the connected
            // one, so the ownership test below decides whether to terminate it.
            if (gamingSessionId is not null)
            {
                // Failure/retry path only. A committed connected owner must survive
                // this finally until the user explicitly disconnects.
                bool ownershipTransferred;
                lock (stateLock)
                {
                    // Equal only when the Connected commit published this same session id; a
                    // failed or superseded attempt never transfers it.
                    ownershipTransferred = string.Equals(
                        activeGamingSessionId, gamingSessionId, StringComparison.Ordinal);
                }
                // The persisted id is cleared only when termination succeeds. Otherwise it stays,
                // and the next gaming connect terminates it before starting a new one.
                if (!ownershipTransferred &&
                    await TryTerminateGamingSessionAsync(credentials.DeviceId, gamingSessionId))
                {
                    credentials.GamingSessionId = null;
                }
            }

            lock (stateLock)
            {
                // Cleared only when it is still this attempt's source, because a disconnect or
                // disposal may already have taken and replaced it.
                if (ReferenceEquals(activeConnection, mine))
                {
                    activeConnection = null;
                }
            }

            if (terminalLeaseHeld)
            {
                // Never release while Stop/dispose owns the lease: the worker
                // must publish its terminal state and disk revocation before a
                // queued or simultaneously started transition can observe idle
                // state and enroll while the previous service owner still runs.
                terminalOperation.Release();
            }

            // Runs after the lease release, whichever path ended the attempt.
            DrainPublications();
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        return RunRegisteredAsync(() => DisconnectCoreAsync(cancellationToken));
    }

    /// <summary>
    /// Disconnecting always proceeds, even when nothing is connected. Nothing stops it except
    /// disposal.
    /// </summary>
    private async Task DisconnectCoreAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource? operation;
        CancellationTokenSource? observation;
        Task? observedWorker;
        long operationId;

        lock (stateLock)
        {
            ThrowIfDisposedLocked();
            // Takes ownership unconditionally, so any in-flight connect, poller or earlier
            // disconnect now fails its commits.
            operationId = ++stateOwner;
            operation = activeConnection;
            activeConnection = null;
            observation = metricsCancellation;
            metricsCancellation = null;
            observedWorker = metricsTask;
            metricsTask = null;

            // Disconnecting is published before waiting for the lease, so observers see the
            // request immediately.
            current = current with
            {
                ConnectionState = ConnectionState.Disconnecting,
                ErrorMessage = null
            };
            EnqueueLocked(current);
        }

        // Cancellation runs outside the lock because the cancel callbacks may run inline.
        TryCancel(operation);
        TryCancel(observation);
        DrainPublications();

        // Not cancellable: it waits until a cancelled connect has finished its own cleanup and
        // released the lease.
        await terminalOperation.WaitAsync(CancellationToken.None);
        try
        {
            if (observedWorker is not null)
            {
                // Metrics observation must be read-only and silent. Never let
                // a stale poll/restart or native query outlive the terminal
                // boundary or mutate a later disconnected owner.
                await ObserveWorkerAsync(observedWorker);
            }

            // Uninstall runs even if nothing was installed. A failure sets cleanupRequired and
            // leaves Error, which blocks connect until a later successful uninstall.
            if (!await TryUninstallAsync())
            {
                CommitOwned(
                    operationId,
                    snapshot => snapshot with
                    {
                        ConnectionState = ConnectionState.Error,
                        ErrorMessage = CleanupFailedMessage
                    });
                return;
            }

            string? gamingSessionId;
            // The session id is taken and cleared under the lock, so only one terminal path can
            // try to end that session.
            lock (stateLock)
            {
                gamingSessionId = activeGamingSessionId;
                activeGamingSessionId = null;
            }
            if (gamingSessionId is not null &&
                await TryTerminateGamingSessionAsync(credentials.DeviceId, gamingSessionId))
            {
                credentials.GamingSessionId = null;
            }

            // Preserve only non-secret local preferences and the already
            // preloaded catalog, but clear every security, transport, and
            // measurement state before this terminal owner receives it. A
            // subsequent Connect therefore cannot reuse prior tunnel material,
            // measured node state, or failure/cleanup text.
            CommitOwned(
                operationId,
                snapshot => HomeState.Empty with
                {
                    AccessRequirement = InitialAccessRequirement(),
                    SmartRouteEnabled = snapshot.SmartRouteEnabled,
                    Servers = snapshot.Servers,
                    // A successful gaming owner deliberately uses its measured
                    // node instead of the ordinary location selection.
                    // Clear every selection/accelerator display at the single
                    // cleared boundary while retaining the preloaded catalog and
                    // the user's explicit accelerator preference.
                    SelectedServerId = snapshot.GamingAccelerationEnabled ? null : snapshot.SelectedServerId,
                    SelectedServer = snapshot.GamingAccelerationEnabled
                        ? SelectionSummary(snapshot.Servers ?? Array.Empty<VpnServer>(), null)
                        : snapshot.SelectedServer,
                    IsServerCatalogLoaded = snapshot.IsServerCatalogLoaded,
                    ServerCatalogError = snapshot.ServerCatalogError,
                    GamingAccelerationEnabled = snapshot.GamingAccelerationEnabled,
                    GamingSelectionStatus = snapshot.GamingAccelerationEnabled
                        ? "Ready to measure RenleBex routes"
                        : null
                });
        }
        finally
        {
            terminalOperation.Release();
            DrainPublications();
        }
    }

    /// <summary>
    /// Cancelling a connect in progress and disconnecting are the same operation here.
    /// </summary>
    public Task CancelAsync(CancellationToken cancellationToken = default)
    {
        return DisconnectAsync(cancellationToken);
    }

    /// <summary>
    /// Retry is a plain connect, subject to the same cleanup, sign-in and duplicate checks.
    /// </summary>
    public Task RetryAsync(CancellationToken cancellationToken = default)
    {
        return ConnectAsync(cancellationToken);
    }

    public void SetSmartRoute(bool enabled)
    {
        // No connection-state check: the smart-route flag is a stored preference and nothing else
        // in this class reads it.
        RunRegistered(() => Update(snapshot => snapshot with { SmartRouteEnabled = enabled }));
    }

    public void SetGamingAcceleration(bool enabled)
    {
        RunRegistered(() =>
        {
            lock (stateLock)
            {
                ThrowIfDisposedLocked();
                // The mode may change only while Disconnected or Error, just like the location
                // selection.
                if (current.ConnectionState is not (ConnectionState.Disconnected or ConnectionState.Error))
                {
                    throw new InvalidOperationException(
                        "Gaming acceleration cannot change during a connection session.");
                }
                // Disabling is always allowed. Enabling requires the coordinator that was built in
                // the production constructor or injected.
                if (enabled && gamingCoordinator is null)
                {
                    throw new InvalidOperationException(
                        "Gaming acceleration trust or runtime support is unavailable.");
                }
                // Gaming is an explicit peer selection mode. Turning it on
                // must immediately release a manually selected peer rather than
                // retaining a hidden, mismatched regular pin.
                current = current with
                {
                    GamingAccelerationEnabled = enabled,
                    SelectedServerId = enabled ? null : current.SelectedServerId,
                    GamingSelectionStatus = enabled ? "Ready to measure RenleBex routes" : null,
                    GamingLossBasisPoints = null,
                    GamingP95LatencyMs = null,
                    GamingJitterMs = null
                };
                EnqueueLocked(current);
            }

            DrainPublications();
        });
    }

    public void RefreshAccessState()
    {
        RunRegistered(() =>
        {
            // Only clears AuthenticationRequired after a sign-in and never sets it. It also clears
            // any error text in that case.
            if (credentials.IsAuthenticated && Current.AccessRequirement == AccessRequirement.AuthenticationRequired)
            {
                Update(snapshot => snapshot with { AccessRequirement = AccessRequirement.None, ErrorMessage = null });
            }
        });
    }

    /// <summary>
    /// Read on construction, after a disconnect and during disposal, so each of those starts from
    /// the store's current sign-in status.
    /// </summary>
    private AccessRequirement InitialAccessRequirement() =>
        credentials.IsAuthenticated ? AccessRequirement.None : AccessRequirement.AuthenticationRequired;

    /// <summary>
    /// Does nothing when the attempt was superseded, so a late API error cannot overwrite a newer
    /// owner's state.
    /// </summary>
    private void HandleProvisioningFailure(long operationId, ApiException exception)
    {
        if (!OwnsState(operationId)) return;

        // Both 401 and 403 clear the stored session, and the user must sign in again before the
        // next connect.
        if (exception.StatusCode is 401 or 403)
        {
            credentials.ClearSession();
            CommitOwned(
                operationId,
                snapshot => snapshot with
                {
                    ConnectionState = ConnectionState.Error,
                    AccessRequirement = AccessRequirement.AuthenticationRequired,
                    ErrorMessage = SessionExpiredMessage
                });
            return;
        }

        // Only this exact detail string clears the device identity. For the ordinary path it means
        // revocation persisted even after one re-enrollment.
        if (exception.StatusCode == 409 &&
            string.Equals(exception.Detail, "Device is revoked", StringComparison.Ordinal))
        {
            credentials.ClearDeviceIdentity();
            CommitOwned(
                operationId,
                snapshot => snapshot with
                {
                    ConnectionState = ConnectionState.Error,
                    ErrorMessage = DeviceRevokedMessage
                });
            return;
        }

        CommitOwned(
            operationId,
            snapshot => snapshot with
            {
                ConnectionState = ConnectionState.Error,
                ErrorMessage = ProvisioningFailedMessage
            });
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so either the 404 pair or the 409 pair matches on its own.
    /// </summary>
    private static bool IsConfirmedStaleGamingIdentity(ApiException exception)
    {
        return
            exception.StatusCode == 404 &&
            string.Equals(exception.Detail, "Device not found", StringComparison.Ordinal) ||
            exception.StatusCode == 409 &&
            string.Equals(exception.Detail, "Device does not support measured selection", StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing profile or property becomes InvalidDataException. Other shape errors, such as a
    /// non-object root, surface from JsonElement as InvalidOperationException and reach connect's
    /// general handler.
    /// </summary>
    private static void RequireGamingWinnerBinding(ProvisionedPeer peer, string expectedServerId)
    {
        if (string.IsNullOrWhiteSpace(peer.SignedTransportProfileJson))
        {
            throw new InvalidDataException("Measured selection requires a signed transport profile.");
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(peer.SignedTransportProfileJson);
            // A JSON null server_id gives null, which never equals the measured id and so fails
            // the binding check.
            var bound = document.RootElement.GetProperty("profile").GetProperty("server_id").GetString();
            if (!string.Equals(bound, expectedServerId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Signed transport profile does not bind the measured winner.");
            }
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException("Signed transport profile is malformed.", exception);
        }
        catch (KeyNotFoundException exception)
        {
            throw new InvalidDataException(
                "Signed transport profile lacks the measured server binding.",
                exception);
        }
    }

    /// <summary>
    /// Retries once after clearing a stale identity. A second failure propagates, so
    /// HandleProvisioningFailure sees whatever the retry threw.
    /// </summary>
    private async Task<ProvisionedPeer> EnrollAndProvisionAsync(CancellationToken ct)
    {
        try
        {
            return await EnrollAndProvisionOnceAsync(ct);
        }
        catch (ApiException exception) when (
            exception.StatusCode == 404 &&
            string.Equals(exception.Detail, "Device not found", StringComparison.Ordinal) ||
            exception.StatusCode == 409 &&
            string.Equals(exception.Detail, "Device is revoked", StringComparison.Ordinal))
        {
            // A persisted identity can become stale after signing in as another
            // account or a backend data reset. Forget only that confirmed
            // identity and re-enroll once with the same device key pair.
            credentials.ClearDeviceIdentity();
            return await EnrollAndProvisionOnceAsync(ct);
        }
    }

    private async Task<ProvisionedPeer> EnrollAndProvisionOnceAsync(CancellationToken ct)
    {
        var deviceId = await EnsureDeviceIdAsync(ct).ConfigureAwait(false);
        // The ordinary path passes the user's selection, and a null selection leaves the choice of
        // server to the API.
        return await api.ProvisionDeviceAsync(deviceId, Current.SelectedServerId, ct);
    }

    /// <summary>
    /// Reuses the stored id when there is one and registers otherwise. In both cases the id is
    /// written back to the credentials.
    /// </summary>
    private async Task<long> EnsureDeviceIdAsync(CancellationToken ct)
    {
        var (_, publicKey) = EnsureKeyPair();
        var deviceId = credentials.DeviceId ?? await api.EnsureDeviceRegisteredAsync(
            Environment.MachineName,
            "windows",
            publicKey,
            ct);
        credentials.DeviceId = deviceId;
        return deviceId;
    }

    /// <summary>
    /// The factory runs inside the store's GetOrCreateDeviceKeyPair. It creates an exportable
    /// X25519 key so the raw 32-byte private and public keys can be Base64-encoded.
    /// </summary>
    private (string priv, string pub) EnsureKeyPair() => credentials.GetOrCreateDeviceKeyPair(static () =>
    {
        using var key = Key.Create(KeyAgreementAlgorithm.X25519, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport
        });
        return (
            Convert.ToBase64String(key.Export(KeyBlobFormat.RawPrivateKey)),
            Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey)));
    });

    /// <summary>
    /// Each call overwrites the file named by the environment variable, so it holds only the latest
    /// failure.
    /// </summary>
    private static void WriteConnectionDiagnostic(Exception error)
    {
        var path = Environment.GetEnvironmentVariable("RENLEBEX_CONNECTION_DIAGNOSTICS");
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            File.WriteAllText(path, error.ToString());
        }
        catch
        {
            // Diagnostics are an explicitly requested best-effort developer aid.
        }
    }

    /// <summary>
    /// Uses its own two-second budget instead of the connection token, so cancelled or failed
    /// attempts still try to report, and any error is swallowed.
    /// </summary>
    private async Task TryRecordTransportDiagnosticAsync(
        long? deviceId,
        TransportDiagnosticEvent diagnostic)
    {
        if (deviceId is null) return;

        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await api.RecordTransportDiagnosticAsync(deviceId.Value, diagnostic, budget.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            // The WireGuard outcome remains the source of truth. Telemetry may
            // not delay cleanup, alter terminal state, or expose a new error.
        }
    }

    /// <summary>
    /// Clamps elapsed time to 0..120,000 ms and truncates the fraction. For example, 1234.9 ms
    /// becomes 1234 and 130 s becomes 120000.
    /// </summary>
    private int ElapsedMilliseconds(long startedAt) =>
        checked((int)Math.Min(120_000, Math.Max(0, monotonicClock.GetElapsedTime(startedAt).TotalMilliseconds)));

    private static string AppVersion() =>
        typeof(NativeAmneziaWgVpnRepository).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Keeps ASCII letters, digits and hyphens, requires a leading letter and truncates to 64
    /// characters. For example, "E_INSTALL-7" becomes "EINSTALL-7", while "42-fail" and "" both
    /// become "InternalFailure".
    /// </summary>
    private static string NormalizeDiagnosticError(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "InternalFailure";
        var normalized = new string(value.Where(
            static character => char.IsAsciiLetterOrDigit(character) || character == '-').ToArray());
        if (normalized.Length == 0 || !char.IsAsciiLetter(normalized[0])) return "InternalFailure";
        return normalized.Length <= 64 ? normalized : normalized[..64];
    }

    private void StartMetricsRefresh(long operationId, string serverPublicKey)
    {
        var cancellation = new CancellationTokenSource();
        CancellationTokenSource? stale;
        lock (stateLock)
        {
            // Skips the start when another owner took over or the commit did not leave the state
            // Connected.
            if (stateOwner != operationId || current.ConnectionState != ConnectionState.Connected)
            {
                cancellation.Dispose();
                return;
            }

            stale = metricsCancellation;
            metricsCancellation = cancellation;
            // Started under the lock so metricsCancellation and metricsTask always describe the
            // same running poller.
            metricsTask = RunMetricsRefreshAsync(operationId, serverPublicKey, cancellation);
        }

        // Never await a transport query while stealing ownership. A generation
        // is published only by the worker after its bounded snapshot completes.
        TryCancel(stale);
    }

    /// <summary>
    /// Ends when a commit fails, which happens when the owner changed or the state left Connected,
    /// because the update then returns the same record. It also ends on cancellation or any
    /// exception.
    /// </summary>
    private async Task RunMetricsRefreshAsync(
        long operationId,
        string serverPublicKey,
        CancellationTokenSource cancellation)
    {
        try
        {
            while (true)
            {
                // The one-second delay comes first, so the setup metrics stay visible for at least
                // a second before the first poll.
                await delay(TimeSpan.FromSeconds(1), cancellation.Token);
                var status = await tunnel.TryGetPeerStatusAsync(
                    serverPublicKey,
                    cancellation.Token);
                // Because the update returns a new record whenever the state is Connected,
                // requireChange stops the loop only when the state is not Connected.
                var committed = CommitOwned(operationId, snapshot =>
                {
                    if (snapshot.ConnectionState != ConnectionState.Connected)
                    {
                        return snapshot;
                    }

                    return snapshot with
                    {
                        Metrics = status is null
                            ? snapshot.Metrics with { SessionTime = monotonicClock.GetElapsedTime(connectedAtTimestamp) }
                            : snapshot.Metrics with
                            {
                                SessionTime = monotonicClock.GetElapsedTime(connectedAtTimestamp),
                                DownloadedBytes = status.RxBytes,
                                UploadedBytes = status.TxBytes
                            }
                    };
                }, requireChange: true);
                if (!committed) return;
                DrainPublications();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Stop, terminal cleanup, replacement, sign-out, or disposal.
        }
        catch (Exception)
        {
            // A stale metrics observer must never fault after its owner moved.
        }
        finally
        {
            // Clears the shared fields only if they still point at this poller's token source,
            // because a replacement may already be running.
            lock (stateLock)
            {
                if (ReferenceEquals(metricsCancellation, cancellation))
                {
                    metricsCancellation = null;
                    metricsTask = null;
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The only writer of cleanupRequired: success clears it and any exception sets it, and the
    /// exception itself is discarded.
    /// </summary>
    private async Task<bool> TryUninstallAsync()
    {
        try
        {
            await tunnel.UninstallAsync();
            lock (stateLock)
            {
                cleanupRequired = false;
            }
            return true;
        }
        catch (Exception)
        {
            lock (stateLock)
            {
                cleanupRequired = true;
            }
            return false;
        }
    }

    private bool OwnsState(long operationId)
    {
        lock (stateLock)
        {
            return stateOwner == operationId;
        }
    }

    /// <summary>
    /// Returns whether the update was applied. The owner test and the mustRemainActive test run
    /// under the same lock as the write, so they cannot be outdated by the time of the write.
    /// </summary>
    private bool CommitOwned(
        long operationId,
        Func<HomeState, HomeState> update,
        bool requireChange = false,
        CancellationToken mustRemainActive = default)
    {
        lock (stateLock)
        {
            // Dispose normalization, disconnect, provisioning, and network
            // observation all share this lock. A token cancelled by sign-out is
            // still current until Dispose advances the owner, so cancellation
            // cannot race a committed installed-service disconnect.
            if (stateOwner != operationId || mustRemainActive.IsCancellationRequested) return false;

            var next = update(current);
            // Compares references, not contents; the metrics poller relies on this by returning
            // the same record to signal no change.
            if (requireChange && ReferenceEquals(next, current)) return false;
            current = next;
            EnqueueLocked(current);
            return true;
        }
    }

    /// <summary>
    /// Applies the change without an owner check and throws only when disposed. It is used for
    /// preference and catalog merges that must never be fenced by a connect.
    /// </summary>
    private void Update(Func<HomeState, HomeState> update)
    {
        lock (stateLock)
        {
            ThrowIfDisposedLocked();
            current = update(current);
            EnqueueLocked(current);
        }

        DrainPublications();
    }

    private void EnqueueLocked(HomeState snapshot)
    {
        // With DropOldest, TryWrite fails only after the writer is completed. That is ignored
        // after disposal and throws if it ever happens earlier.
        if (!publications.Writer.TryWrite(snapshot) && !disposed)
        {
            throw new InvalidOperationException("The RenleBex publication worker is unavailable.");
        }
    }

    private void DrainPublications()
    {
    }

    private async Task RunPublicationWorkerAsync()
    {
        // Reads until the writer is completed and the queue is empty, so snapshots already queued
        // during disposal are still delivered in order.
        await foreach (var snapshot in publications.Reader.ReadAllAsync())
        {
            // The invocation list is captured per snapshot, and each handler gets its own try
            // block, so one failing handler does not skip the rest.
            foreach (var handler in StateChanged?.GetInvocationList() ?? [])
            {
                publicationStack ??= new Stack<NativeAmneziaWgVpnRepository>();
                publicationStack.Push(this);
                try
                {
                    ((EventHandler<HomeState>)handler)(this, snapshot);
                }
                catch
                {
                    // A misbehaving observer cannot stall the one publisher
                    // required for already-committed terminal reconciliation.
                }
                finally
                {
                    // Nested deliveries on one thread must unwind in the same order; a mismatch
                    // throws, which ends the worker.
                    if (!ReferenceEquals(publicationStack.Pop(), this))
                    {
                        throw new InvalidOperationException(
                            "Publication ownership stack was corrupted.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// True only while the current thread is inside a handler invocation for this instance.
    /// </summary>
    private bool IsCurrentPublicationCallback =>
        publicationStack?.Contains(this) == true;

    private async Task<bool> TryTerminateGamingSessionAsync(long? deviceId, string sessionId)
    {
        // Returns false when there is no device id or coordinator, so callers keep the persisted
        // session id in that case.
        if (deviceId is null || gamingCoordinator is null) return false;
        try
        {
            // Not cancellable, so a disconnect or connect cleanup cannot abandon the termination
            // halfway.
            await gamingCoordinator.TerminateAsync(
                deviceId.Value,
                sessionId,
                CancellationToken.None);
            return true;
        }
        catch (Exception exception)
        {
            // Consuming this operational failure cannot affect VPN cleanup
            // or strand gaming.
            WriteConnectionDiagnostic(exception);
            return false;
        }
    }

    /// <summary>
    /// Cancel can throw when a registered callback throws or the source was already disposed by its
    /// owner. Both cases are ignored.
    /// </summary>
    private static void TryCancel(CancellationTokenSource? cancellation)
    {
        if (cancellation is null) return;
        try
        {
            cancellation.Cancel();
        }
        catch
        {
            // Terminal cleanup still waits for the observer and owner commit.
        }
    }

    private static async Task ObserveWorkerAsync(Task worker)
    {
        try
        {
            // Awaits the worker only to wait for it to finish, and any exception it ended with is
            // discarded.
            await worker.ConfigureAwait(false);
        }
        catch
        {
            // A retired observation worker must never fault a later terminal
            // or disposal operation. Its owner-only commits are already fenced.
        }
    }

    /// <summary>
    /// The registration covers the whole awaited operation, so disposal's drain waits for
    /// asynchronous completion and not just for the synchronous start.
    /// </summary>
    private async Task RunRegisteredAsync(Func<Task> operation)
    {
        EnterPublicOperation();
        try
        {
            await operation();
        }
        finally
        {
            ExitPublicOperation();
        }
    }

    private void RunRegistered(Action operation)
    {
        EnterPublicOperation();
        try
        {
            operation();
        }
        finally
        {
            ExitPublicOperation();
        }
    }

    /// <summary>
    /// Throws once disposal began, so no call is admitted after DisposeAsync captured the drain
    /// signal.
    /// </summary>
    private void EnterPublicOperation()
    {
        lock (stateLock)
        {
            ThrowIfDisposedLocked();
            if (activePublicOperations == 0)
            {
                // Only the first concurrent entrant creates a new signal; later ones share it
                // until the count returns to zero.
                operationsDrained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            activePublicOperations++;
        }
    }

    private void ExitPublicOperation()
    {
        TaskCompletionSource? drained = null;
        lock (stateLock)
        {
            activePublicOperations--;
            if (activePublicOperations == 0) drained = operationsDrained;
        }
        // The signal is set outside the lock, and RunContinuationsAsynchronously keeps disposal's
        // continuation off this thread.
        drained?.TrySetResult();
    }

    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    private void ThrowIfDisposedLocked()
    {
        if (disposed) throw new ObjectDisposedException(nameof(NativeAmneziaWgVpnRepository));
    }

    public void Dispose()
    {
        // Blocks until the asynchronous disposal finishes, and rethrows any failure it recorded.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Idempotent: the first call sets disposed, takes the final owner id and captures the work to
    /// cancel. Every later call returns the same completion task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        CancellationTokenSource? owner;
        CancellationTokenSource? observation;
        Task? observedWorker;
        Task operationDrain;
        long finalOwner;
        // Read before the lock from the thread-static stack, because it describes the calling
        // thread.
        var calledFromPublicationWorker = IsCurrentPublicationCallback;
        TaskCompletionSource completion;

        lock (stateLock)
        {
            if (disposalTask is not null) return new ValueTask(disposalTask);

            // Disposal is the final owner transfer. Put one prior to any outer
            // intent/transport await so an outstanding outer Disconnect cannot
            // resume with a stale owner, and capture the owner that mutation
            // will observe after this exclusive Increment.
            disposed = true;
            finalOwner = ++stateOwner;
            owner = activeConnection;
            activeConnection = null;
            observation = metricsCancellation;
            metricsCancellation = null;
            observedWorker = metricsTask;
            metricsTask = null;
            operationDrain = operationsDrained.Task;
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            disposalTask = completion.Task;
        }

        // Not awaited here: the completion source carries the result and any exception to every
        // caller.
        _ = CompleteDisposeAsync(
            finalOwner,
            owner,
            observation,
            observedWorker,
            operationDrain,
            calledFromPublicationWorker,
            completion);
        return new ValueTask(completion.Task);
    }

    /// <summary>
    /// The order matters. It cancels, waits for admitted calls, takes the lease, waits for the
    /// poller, uninstalls and publishes; only then does it release, dispose the API, close the
    /// channel, wait for delivery and dispose the semaphore.
    /// </summary>
    private async Task CompleteDisposeAsync(
        long operationId,
        CancellationTokenSource? connectionToCancel,
        CancellationTokenSource? metricsToCancel,
        Task? metricsToObserve,
        Task operationsToDrain,
        bool calledFromPublicationWorker,
        TaskCompletionSource completion)
    {
        Exception? failure = null;
        var lifecycleLeaseHeld = false;
        try
        {
            try
            {
                TryCancel(connectionToCancel);
                TryCancel(metricsToCancel);

                // Admission is closed, but all previously admitted public calls
                // must unwind while native owners and event delivery still exist.
                await operationsToDrain;

                await terminalOperation.WaitAsync(CancellationToken.None);
                lifecycleLeaseHeld = true;
                if (metricsToObserve is not null)
                {
                    await ObserveWorkerAsync(metricsToObserve);
                }

                var cleaned = await TryUninstallAsync();

                lock (stateLock)
                {
                    if (stateOwner == operationId)
                    {
                        // A clean uninstall leaves an empty state that keeps only the smart-route
                        // flag and the sign-in requirement. A failed one keeps the current state
                        // with the cleanup error.
                        current = cleaned
                            ? HomeState.Empty with
                            {
                                AccessRequirement = InitialAccessRequirement(),
                                SmartRouteEnabled = current.SmartRouteEnabled
                            }
                            : current with
                            {
                                ConnectionState = ConnectionState.Error,
                                ErrorMessage = CleanupFailedMessage
                            };
                        EnqueueLocked(current);
                    }
                }
            }
            catch (Exception exception)
            {
                // Captured rather than thrown, so the finally still disposes the API, closes the
                // channel and completes the task.
                failure = exception;
            }
        }
        finally
        {
            // Released before the semaphore is disposed below, and only if it was acquired.
            if (lifecycleLeaseHeld)
            {
                terminalOperation.Release();
            }

            try
            {
                api.Dispose();
            }
            catch (Exception exception)
            {
                // An earlier failure takes precedence over an API disposal error.
                failure ??= exception;
            }

            // No new publication can be accepted after this gate. The queued-state
            // snapshot remains readable, so the single worker can finish ordered
            // delivery. From inside that worker, await completion rather than
            // synchronously destroying the lock/readers it is still using.
            publications.Writer.TryComplete();
            // From inside a handler, the worker is the caller itself, so waiting on it would never
            // finish.
            if (!calledFromPublicationWorker)
            {
                await ObserveWorkerAsync(publicationWorker).ConfigureAwait(false);
            }

            terminalOperation.Dispose();
            if (failure is null) completion.TrySetResult();
            else completion.TrySetException(failure);
        }
    }

    /// <summary>
    /// Appends the raw error code; for example, "X1" produces the generic tunnel text followed by
    /// "Support code: X1.".
    /// </summary>
    private static string TunnelFailureMessage(string? errorCode)
    {
        if (errorCode is not null)
        {
            return $"Could not establish the secure tunnel. The RenleBex VPN engine failed integrity or startup checks. Support code: {errorCode}.";
        }
        return TunnelFailedMessage;
    }

    /// <summary>
    /// Forwards each member to the shared credential store. StoreKeyPair writes both keys in a
    /// single Update call, so the pair is stored together.
    /// </summary>
    private sealed class NativeVpnCredentials(SecureCredentialStore inner) : INativeVpnCredentials
    {
        public bool IsAuthenticated => inner.IsAuthenticated;
        public string? DevicePrivateKeyBase64
        {
            get => inner.DevicePrivateKeyBase64;
            set => inner.DevicePrivateKeyBase64 = value;
        }
        public string? DevicePublicKeyBase64
        {
            get => inner.DevicePublicKeyBase64;
            set => inner.DevicePublicKeyBase64 = value;
        }
        public long? DeviceId
        {
            get => inner.DeviceId;
            set => inner.DeviceId = value;
        }

        public string? GamingSessionId
        {
            get => inner.GamingSessionId;
            set => inner.GamingSessionId = value;
        }

        public void StoreKeyPair(string privateKeyBase64, string publicKeyBase64) =>
            inner.Update(values =>
            {
                values.DevicePrivateKeyBase64 = privateKeyBase64;
                values.DevicePublicKeyBase64 = publicKeyBase64;
            });

        public (string priv, string pub) GetOrCreateDeviceKeyPair(
            Func<(string priv, string pub)> create) => inner.GetOrCreateDeviceKeyPair(create);

        public void ClearDeviceIdentity() => inner.ClearDeviceIdentity();

        public void ClearSession() => inner.ClearSession();
    }

    /// <summary>
    /// Forwards each call to the API client, and Dispose disposes that client, which disposal calls
    /// exactly once in its finally.
    /// </summary>
    private sealed class NativeVpnApi(RenleBexApiClient inner) : INativeVpnApi, IDisposable
    {
        public Task<IReadOnlyList<VpnServer>> GetVpnServersAsync(CancellationToken ct) =>
            inner.GetVpnServersAsync(ct);

        public Task<long> EnsureDeviceRegisteredAsync(
            string name,
            string platform,
            string publicKeyBase64,
            CancellationToken ct) =>
            inner.EnsureDeviceRegisteredAsync(name, platform, publicKeyBase64, ct);

        public Task<ProvisionedPeer> ProvisionDeviceAsync(
            long deviceId,
            string? serverId,
            CancellationToken ct) =>
            inner.ProvisionDeviceAsync(deviceId, serverId, ct);

        public Task RecordTransportDiagnosticAsync(
            long deviceId,
            TransportDiagnosticEvent diagnostic,
            CancellationToken ct) =>
            inner.RecordTransportDiagnosticAsync(deviceId, diagnostic, ct);

        public void Dispose() => inner.Dispose();
    }
}

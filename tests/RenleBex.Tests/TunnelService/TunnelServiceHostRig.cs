/*
 * Builds the tunnel service's dependency graph through Program.ConfigureServices, then replaces
 * the machine-facing registrations with in-memory fakes so that tests drive the real
 * TunnelServiceWorker end to end. TshHost owns a temporary directory with app and engine image
 * files, a settable clock, a TshMachine holding engine, adapter, route and DNS flags, a TshClient
 * describing the caller, and a TshPipeHub that hands request frames to the pipe instances the
 * service opens. Tests call StartAsync, send requests with SendAsync and then inspect Machine
 * flags and the saved runtime state. DisposeAsync stops the worker, disposes the provider and
 * deletes the directory.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Hosting;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Security;
using RenleBex.TunnelService.Transport;

namespace RenleBex.Tests.TunnelService;

/// <summary>
/// The service as Program.ConfigureServices joins it, with stand-ins only at the OS seams: the machine
/// (SCM, SetupAPI, IP Helper, DNS registry, engine process/UAPI, process exit), the client process and
/// session, the pipe handle, the installer gate and the clock.
/// </summary>
internal sealed class TshHost : IAsyncDisposable
{
    /// <summary>
    /// A fresh directory for each host holds the image files and the runtime state, and gives the
    /// path configured for the installer manifest, a file this class never writes.
    /// </summary>
    public readonly string Directory = Path.Combine(Path.GetTempPath(), "tsh-" + Guid.NewGuid().ToString("N"));
    public readonly TshClock Clock = new();
    public readonly TshMachine Machine;
    public readonly TshClient Client;
    public readonly TshPipeHub Pipes = new();
    public readonly ServiceProvider Provider;
    public readonly TunnelServiceWorker Worker;
    public readonly string AppPath;

    public TshHost(bool realGate = false, Action<TshHost>? arrange = null, bool trustedEngine = true)
    {
        System.IO.Directory.CreateDirectory(Directory);
        AppPath = Path.Combine(Directory, "RenleBex.App.exe");
        File.WriteAllText(AppPath, "app image");
        var enginePath = Path.Combine(Directory, "amneziawg.exe");
        File.WriteAllText(enginePath, "engine image");
        Machine = new TshMachine(Clock, enginePath);
        Client = new TshClient(AppPath);
        // arrange runs after Machine and Client exist but before the provider is built, so it can
        // seed machine state, for example with LeaveTunnelBehind.
        arrange?.Invoke(this);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RenleBex:InstallerPolicyManifest"] = Path.Combine(Directory, "installer-trust-policy.json"),
            ["RenleBex:AmneziaWgPath"] = enginePath,
            ["RenleBex:AmneziaWgSha256"] = trustedEngine ? Sha(enginePath) : new string('0', 64),
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        // The registrations below come after ConfigureServices, and resolving a single service
        // returns the last registration, so each fake replaces the program's own choice.
        // GetServices still returns every registration.
        Program.ConfigureServices(services, configuration);

        var policy = new TshPolicy(AppPath, Sha(AppPath));
        // Without realGate the policy also serves as the startup gate and always reports clean;
        // with realGate, the gate registered by ConfigureServices stays in place.
        if (!realGate) services.AddSingleton<IServiceStartupGate>(policy);
        services.AddSingleton<IInstalledPayloadPolicy>(policy);
        services.AddSingleton<IProcessInspector>(Client);
        services.AddSingleton<IActiveSessionInspector>(Client);
        services.AddSingleton<IBinaryTrustVerifier, TshPathTrust>();
        services.AddSingleton<IClock>(Clock);
        // Runtime state is kept under the temporary directory, the same place LoadStateAsync reads
        // from.
        services.AddSingleton<IRuntimeStatePathPolicy>(new ProgramDataRuntimeStatePathPolicy(Directory));
        services.AddSingleton<ITunnelEngineController>(Machine);
        services.AddSingleton<IServiceControlAuthority>(new WindowsServiceControlAuthority(Machine, TimeSpan.Zero));
        services.AddSingleton<IAdapterCleanupAuthority>(new WindowsWintunAdapterCleanupAuthority(Machine));
        services.AddSingleton(new WindowsRouteKillSwitchAuthority(Machine));
        services.AddSingleton<IDnsArtifactAuthority>(Machine);
        services.AddSingleton<IOwnerProcessMonitor>(Machine);
        // Every pipe instance the service creates comes from the hub, so requests reach the
        // service only through SendAsync.
        services.AddSingleton(new WindowsNamedPipeFactory(Pipes.Create));
        services.AddSingleton<IPipeSessionFaultSink>(Pipes);
        // Built by hand so that confirmation waits at most 200 ms, polling every 10 ms, which
        // gives roughly 20 polls.
        services.AddSingleton(provider => new PrivilegedTunnelOperations(
            provider.GetRequiredService<ITunnelEngineController>(), provider.GetRequiredService<IEngineArtifactVerifier>(),
            provider.GetRequiredService<IServiceControlAuthority>(), provider.GetRequiredService<IAdapterCleanupAuthority>(),
            provider.GetRequiredService<WindowsRouteKillSwitchAuthority>(), provider.GetRequiredService<IDnsArtifactAuthority>(),
            provider.GetRequiredService<IFirewallArtifactAuthority>(), provider.GetRequiredService<IClock>(),
            confirmTimeout: TimeSpan.FromMilliseconds(200), pollInterval: TimeSpan.FromMilliseconds(10)));
        Provider = services.BuildServiceProvider();
        // Single throws unless exactly one hosted service is a TunnelServiceWorker.
        Worker = Provider.GetServices<IHostedService>().OfType<TunnelServiceWorker>().Single();
    }

    public Task StartAsync() => Worker.StartAsync(CancellationToken.None);

    /// <summary>
    /// A new store over the same directory reads whatever the worker last saved.
    /// </summary>
    public Task<RuntimeState> LoadStateAsync() =>
        new RuntimeStateStore(new ProgramDataRuntimeStatePathPolicy(Directory), Clock).LoadAsync(CancellationToken.None);

    public Task<PrivilegedResponse?> SendAsync(IPrivilegedPayload payload, Guid? requestId = null)
    {
        // Maps the payload type to its operation; any payload type not listed is sent as
        // RealityStatus.
        var operation = payload switch
        {
            ConnectPayload => PrivilegedOperation.Connect,
            DisconnectPayload => PrivilegedOperation.Disconnect,
            StatusPayload => PrivilegedOperation.Status,
            ReconcilePayload => PrivilegedOperation.Reconcile,
            ConnectTransportProfilePayload => PrivilegedOperation.ConnectTransportProfile,
            _ => PrivilegedOperation.RealityStatus,
        };
        return Pipes.SendAsync(new PrivilegedRequest(ProtocolCodec.Version, requestId ?? Guid.NewGuid(), operation, payload));
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and this form is used for both the engine hash and
    /// the payload policy hash here.
    /// </summary>
    public static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    public static ConnectPayload Connect(string endpoint = "localhost") => new(
        Key(1), Key(2), "10.8.0.2", ["1.1.1.1"], endpoint, 51820, ["0.0.0.0/0", "::/0"],
        4, 40, 70, 0, 0, 0, 0, "1", "2", "3", "4");

    /// <summary>
    /// Repeats seed 32 times and encodes it as base64, so Key(1) and Key(2) are distinct 32-byte
    /// keys.
    /// </summary>
    public static string Key(byte seed) => Convert.ToBase64String(Enumerable.Repeat(seed, 32).ToArray());

    public async ValueTask DisposeAsync()
    {
        // Stopping may take up to 10 seconds and any failure is ignored, so a worker whose start
        // was blocked still lets the provider be disposed and the directory deleted.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            try { await Worker.StopAsync(stop.Token); } catch (Exception) { }
        }
        await Provider.DisposeAsync();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}

internal sealed class TshClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Windows as the service sees it: one engine service, one Wintun adapter, routes and DNS.</summary>
internal sealed class TshMachine(TshClock clock, string enginePath) :
    IWindowsServiceNative, IWindowsAdapterNative, IWindowsRoutePolicyNative, IDnsArtifactAuthority, ITunnelEngineController, IOwnerProcessMonitor
{
    /// <summary>
    /// The only adapter LUID this machine reports and the only one its DNS check accepts.
    /// </summary>
    public const ulong Luid = 0x2A0000001;
    public bool ServiceInstalled, AdapterPresent, RoutesBound, DnsApplied, HandshakeWorks = true, AdapterStuck;
    public string? Configuration;
    public int Installs;
    public OwnerProcessIdentity? Watched;
    public Action? OwnerExit;

    /// <summary>
    /// Clean means no engine service, adapter, routes or DNS records and no configuration; tests
    /// assert this after teardown.
    /// </summary>
    public bool IsClean => !ServiceInstalled && !AdapterPresent && !RoutesBound && !DnsApplied && Configuration is null;

    public void LeaveTunnelBehind() { ServiceInstalled = AdapterPresent = RoutesBound = DnsApplied = true; Configuration = "stale"; }

    public ServiceSnapshot? Query(string exactName) => ServiceInstalled ? new(exactName, ServiceRunState.Running, enginePath) : null;
    public void Stop(string exactName) { }
    /// <summary>
    /// Deleting the engine service also removes the adapter unless AdapterStuck is set: only
    /// present and stuck stays true.
    /// </summary>
    public void Delete(string exactName) { ServiceInstalled = false; AdapterPresent &= AdapterStuck; }

    public IReadOnlyList<WindowsAdapterDevice> EnumerateNetworkAdapters() =>
        AdapterPresent ? [new WindowsAdapterDevice(@"SWD\Wintun\{1}", "RenleBex", ["Wintun"], Luid)] : [];
    public void RemoveDevice(string exactInstanceId) => AdapterPresent &= AdapterStuck;

    /// <summary>
    /// Routes bind only while the adapter exists. The returned receipt carries the LUID with
    /// VpnRoutes set, and null signals failure.
    /// </summary>
    public RoutePolicyReceipt? BindVpnRoutes(RoutePolicyReceipt receipt, ulong adapterLuid, ImmutableArray<string> allowedIps)
    {
        RoutesBound = AdapterPresent;
        return RoutesBound ? receipt with { VpnLuid = adapterLuid, VpnRoutes = true } : null;
    }
    public bool VerifyFailClosed(RoutePolicyReceipt receipt, ulong adapterLuid) => RoutesBound && receipt.VpnLuid == adapterLuid;
    public void RemoveExact(RoutePolicyReceipt receipt, ulong? adapterLuid) => RoutesBound = false;
    public bool AnyExactPresent(RoutePolicyReceipt receipt) => RoutesBound;

    public Task<bool> AreExpectedPresentAsync(ulong adapterLuid, CancellationToken cancellationToken) => Task.FromResult(DnsApplied && adapterLuid == Luid);
    /// <summary>
    /// DNS records are dropped only when the adapter is already gone, so a call made while the
    /// adapter is present leaves DnsApplied set.
    /// </summary>
    public Task RemoveRecordedAsync(ulong? adapterLuid, CancellationToken cancellationToken) { if (!AdapterPresent) DnsApplied = false; return Task.CompletedTask; }
    public Task<bool> AnyOwnedPresentAsync(CancellationToken cancellationToken) => Task.FromResult(DnsApplied);

    public Task InstallTunnelServiceAsync(string path, string configuration, CancellationToken cancellationToken)
    {
        Assert.Equal(enginePath, path);
        // One install sets the service, adapter and DNS flags together, while routes stay unbound
        // until BindVpnRoutes. Installs counts the calls so a test can prove that no install
        // happened.
        Installs++; Configuration = configuration; ServiceInstalled = AdapterPresent = DnsApplied = true;
        return Task.CompletedTask;
    }
    public Task<long?> ReadLastHandshakeAsync(CancellationToken cancellationToken) =>
        Task.FromResult<long?>(ServiceInstalled && HandshakeWorks ? clock.UtcNow.ToUnixTimeSeconds() - 5 : null);
    public Task RemoveConfigurationAsync(CancellationToken cancellationToken) { Configuration = null; return Task.CompletedTask; }

    /// <summary>
    /// Records the owner and its exit callback; tests call OwnerExit to act as the owner process
    /// ending.
    /// </summary>
    public IDisposable Watch(OwnerProcessIdentity owner, Action onExit) { Watched = owner; OwnerExit = onExit; return new TshNoop(); }
}

internal sealed class TshNoop : IDisposable { public void Dispose() { } }

/// <summary>The app process at the other end of the pipe, and the active console session.</summary>
internal sealed class TshClient(string imagePath) : IProcessInspector, IActiveSessionInspector, IRetainedProcessHandle
{
    /// <summary>
    /// Pid 4242 is also what every pipe reports as its client, and the session ids and user SID
    /// match the active session.
    /// </summary>
    public int ProcessId => 4242;
    public DateTimeOffset CreationTimeUtc { get; } = new(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);
    public int ProcessSessionId => 1;
    public int TokenSessionId => 1;
    public string UserSid => "S-1-5-21-1-2-3-1001";
    public string? LogonSid => "S-1-5-5-0-4711";
    public ClientLogonType LogonType => ClientLogonType.Interactive;
    public bool IsElevated { get; set; }
    public string CanonicalImagePath { get; set; } = imagePath;
    public bool HasSecureParentDirectories => true;
    public int VanishedClients;
    /// <summary>
    /// Each call decrements VanishedClients and throws while the result is still zero or above.
    /// With VanishedClients set to 2, the first two opens throw and the third returns this handle;
    /// at the default 0, the first call reaches -1 and succeeds.
    /// </summary>
    public IRetainedProcessHandle OpenProcess(int processId) =>
        Interlocked.Decrement(ref VanishedClients) >= 0 ? throw new System.ComponentModel.Win32Exception(87) : this;
    public DateTimeOffset GetCreationTimeUtc(int processId) => CreationTimeUtc;
    public ActiveSessionSnapshot GetActiveSession() => new(true, 1, UserSid);
    public void Dispose() { }
}

internal sealed class TshPolicy(string path, string sha) : IInstalledPayloadPolicy, IServiceStartupGate
{
    public string CanonicalExecutablePath => path;
    public string ExpectedSha256 => sha;
    public string SignerPolicy => "qa-unsigned-hash-and-acl-only";
    /// <summary>
    /// The gate always reports clean, so the worker's start does not depend on an installer
    /// manifest.
    /// </summary>
    public ValueTask<StartupGateResult> CheckAsync(CancellationToken cancellationToken) => ValueTask.FromResult(StartupGateResult.Clean());
}

/// <summary>Authenticode is Windows-only: trust is the real hash check on the image path.</summary>
internal sealed class TshPathTrust : IBinaryTrustVerifier
{
    private readonly WindowsBinaryTrustVerifier real = new();
    public ValueTask<BinaryTrustResult> VerifyAsync(string canonicalPath, string expectedSha256, string signerPolicy, CancellationToken cancellationToken) =>
        real.VerifyAsync(canonicalPath, expectedSha256, signerPolicy, cancellationToken);
}

/// <summary>Pipe instances that each carry one client request; the reply is what the service wrote before disconnecting.</summary>
internal sealed class TshPipeHub : IPipeSessionFaultSink
{
    /// <summary>
    /// Each item is one client's framed request paired with the completion source that receives the
    /// service's reply bytes.
    /// </summary>
    private readonly Channel<(byte[] Frame, TaskCompletionSource<byte[]> Reply)> clients = Channel.CreateUnbounded<(byte[], TaskCompletionSource<byte[]>)>();
    public PipeSessionFault? Fault;

    public void TryReport(PipeSessionFault fault) => Fault = fault;

    public INamedPipeHandle Create() => new Pipe(this);

    public async Task<PrivilegedResponse?> SendAsync(PrivilegedRequest request)
    {
        var response = await SendRawAsync(ProtocolCodec.SerializeRequest(request));
        // A reply must echo the request's id and operation.
        if (response is not null) Assert.Equal((request.RequestId, request.Operation), (response.RequestId, response.Operation));
        return response;
    }

    public async Task<PrivilegedResponse?> SendRawAsync(byte[] body)
    {
        var frame = new MemoryStream();
        await ProtocolFraming.WriteRequestFrameAsync(frame, body, CancellationToken.None);
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // service thread that completes the reply in Disconnect or Dispose.
        var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        await clients.Writer.WriteAsync((frame.ToArray(), reply));
        // Waits up to 20 seconds, and WaitAsync throws TimeoutException if no pipe instance
        // finishes first. An empty reply means the service wrote nothing before disconnecting and
        // is returned as null.
        var bytes = await reply.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return bytes.Length == 0 ? null
            : ProtocolCodec.DeserializeResponse(await ProtocolFraming.ReadResponseFrameAsync(new MemoryStream(bytes), CancellationToken.None));
    }

    private sealed class Pipe(TshPipeHub hub) : INamedPipeHandle
    {
        private readonly MemoryStream output = new();
        private MemoryStream input = new();
        private TaskCompletionSource<byte[]>? reply;

        public async ValueTask<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            (var frame, reply) = await hub.clients.Reader.ReadAsync(cancellationToken);
            input = new MemoryStream(frame);
            return true;
        }

        public int GetClientProcessId() => 4242;
        /// <summary>
        /// Must run after ConnectAsync, which replaces input with the request frame.
        /// </summary>
        public Stream CreateStream() => new Duplex(input, output);
        /// <summary>
        /// Disconnect and Dispose both complete the reply with every byte written so far, and
        /// TrySetResult turns the second call into a no-op.
        /// </summary>
        public void Disconnect() => reply?.TrySetResult(output.ToArray());
        public void Dispose() => reply?.TrySetResult(output.ToArray());
    }

    /// <summary>
    /// Reads come from the request bytes and writes go to the reply buffer; the stream is
    /// forward-only and has no length or position.
    /// </summary>
    private sealed class Duplex(Stream input, Stream output) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => output.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

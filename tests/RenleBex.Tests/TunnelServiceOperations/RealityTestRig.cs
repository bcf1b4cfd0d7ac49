using System.Collections.Immutable;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NSec.Cryptography;
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.Tests.Core;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Operations;

namespace RenleBex.Tests.TunnelServiceOperations;

/// <summary>
/// An installed REALITY payload in a temp folder: a copy of /bin/sh as xray.exe that runs the script "run"
/// (it writes its PID to tun.up and waits), the installer manifest and the signer trust file, plus a signed profile.
/// Fakes stand only at the WFP, IP Helper (endpoint route) and adapter seams.
/// </summary>
internal sealed class RealityTestRig : IDisposable
{
    public const string Dns = "127.0.0.53";
    /// <summary>
    /// Every path below is under this directory, which Dispose deletes.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("rbx-reality-").FullName;
    public readonly FakeRealityWfpNative Wfp = new();
    public readonly FakeRealityEndpointRoute Route = new();
    /// <summary>
    /// Assigned in the constructor, once the x64 folder that holds the marker file exists.
    /// </summary>
    public readonly FakeRealityNetworkNative Network;
    public readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly string PrivateKey;
    public readonly string DevicePublicKey;
    /// <summary>
    /// Every provider built by Start, kept so that Dispose can dispose them.
    /// </summary>
    private readonly List<ServiceProvider> providers = [];

    public RealityTestRig()
    {
        var x64 = Directory.CreateDirectory(Path.Combine(Root, "Engine", "Xray", "x64")).FullName;
        // XrayPath only combines strings, so it can be used here before anything else is written.
        File.Copy("/bin/sh", XrayPath);
        File.WriteAllText(Path.Combine(x64, "run"), "echo $$ > tun.up\nsleep 60\n");
        // Placeholder bytes that exist only so the manifest has a file to hash.
        File.WriteAllBytes(Path.Combine(x64, "wintun.dll"), [1, 2, 3]);
        // minimumRevision 2 is why revision 1 is refused in the operations tests.
        File.WriteAllText(TrustPath, JsonSerializer.Serialize(new { signerSpki = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()), minimumRevision = 2 }));
        // Must run after the xray copy, wintun file and trust file are written, because the
        // manifest stores their hashes.
        WriteManifest(releaseEnabled: true);
        Network = new FakeRealityNetworkNative(Path.Combine(x64, "tun.up"));
        // The plaintext export policy is what allows Export to return the raw private key.
        using var device = Key.Create(KeyAgreementAlgorithm.X25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        PrivateKey = Convert.ToBase64String(device.Export(KeyBlobFormat.RawPrivateKey));
        DevicePublicKey = Convert.ToBase64String(device.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    }

    public string XrayPath => Path.Combine(Root, "Engine", "Xray", "x64", "xray.exe");
    public string TrustPath => Path.Combine(Root, "Engine", "Xray", "transport-profile-trust.json");
    public string ManifestPath => Path.Combine(Root, "installer-trust-policy.json");
    public string StateDirectory => Path.Combine(Root, "state");
    public string RuntimePath => Path.Combine(StateDirectory, "runtime.json");

    /// <summary>
    /// Returns uppercase hex, while the feature gate reports the hash in lowercase.
    /// </summary>
    public static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// File names are relative to Root with forward slashes. Passing xraySha writes a hash that
    /// need not match the copied executable.
    /// </summary>
    public void WriteManifest(bool releaseEnabled, string? xraySha = null) => File.WriteAllText(ManifestPath, JsonSerializer.Serialize(new
    {
        schema = 1,
        reality = new
        {
            releaseEnabled,
            executableName = "Engine/Xray/x64/xray.exe",
            installedSha256 = xraySha ?? Sha(XrayPath),
            wintunFileName = "Engine/Xray/x64/wintun.dll",
            wintunSha256 = Sha(Path.Combine(Root, "Engine", "Xray", "x64", "wintun.dll")),
            trustFileName = "Engine/Xray/transport-profile-trust.json",
            trustFileSha256 = Sha(TrustPath),
        },
    }));

    /// <summary>One service start: the capability from the feature gate, composed as Program composes it.</summary>
    public (ServiceOwnedTransportOperations Operations, IServiceProvider Services) Start(FakeAwgOperations awg)
    {
        // Throws if the gate refuses the manifest, so tests that tamper with the manifest must
        // call TryLoad directly.
        var capability = RealityNativeFeatureGate.TryLoad(ManifestPath, Root) ?? throw new InvalidOperationException("REALITY not offered.");
        var services = new ServiceCollection();
        // The WFP fake is wrapped in the real lease authority and is shared by every start, so its
        // leases outlive a provider.
        services.AddWindowsRealityNativePath(capability, Root, StateDirectory, new WindowsRealityWfpLeaseAuthority(Wfp));
        services.AddSingleton<IXrayProcessRunner>(new SystemXrayProcessRunner(capability.XrayPath, null, TimeSpan.FromMilliseconds(200)));
        services.AddSingleton<IWindowsRealityNetworkObserver>(new WindowsRealityNetworkObserver(Network));
        services.AddSingleton<IRealityEndpointRouteAuthority>(Route);
        services.AddSingleton<IWindowsRealityUnderlayResolver>(new FakeUnderlay());
        // ValidateOnBuild makes a missing or unresolvable registration fail here, not at first
        // use.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        providers.Add(provider);
        return (new ServiceOwnedTransportOperations(awg, provider.GetRequiredService<IServiceOwnedTransportProfileVerifier>(),
            provider.GetRequiredService<IServiceOwnedRealityLifecycle>()), provider);
    }

    /// <summary>
    /// The default SID equals the one tests use for AuthenticatedClientContext, so both refer to
    /// the same user.
    /// </summary>
    public static OwnerProcessIdentity Owner(string sid = "S-1-5-21-1") => new(sid, 1, 4242, DateTimeOffset.UtcNow);

    public ConnectTransportProfilePayload Payload(long revision = 3, ECDsa? signer = null) =>
        new(PrivateKey, SignedEnvelopeJson(revision, signer ?? Signer));

    /// <summary>A backend-style snake_case envelope, signed with low-S P1363 over the canonical encoding.</summary>
    public string SignedEnvelopeJson(long revision, ECDsa signer)
    {
        var now = DateTimeOffset.UtcNow;
        // The validity window runs from one minute before now to one hour after, so the envelope
        // is current when it is checked.
        var body = new TransportProfileBody(1, new string('p', 43), revision, now.AddMinutes(-1), now.AddHours(1), 7, 9, DevicePublicKey,
            "windows", "test-1", "awg_then_vless_reality", ["127.0.0.1"],
            new AwgTransportProfile("127.0.0.1", 443, "10.8.0.2", ["0.0.0.0/0", "::/0"], [Dns], 1380, Convert.ToBase64String(new byte[32]),
                new AwgObfuscationProfile(4, 40, 70, 0, 0, 0, 0, "1", "2", "3", "4")),
            new RealityTransportProfile("127.0.0.1", 443, Guid.NewGuid().ToString("D"), new string('A', 43), "0123456789abcdef",
                "www.hetzner.com", "chrome", "xtls-rprx-vision", "raw", "none", "reality"));
        var signed = new CoreTestSigning(signer).SignTransport(body);
        // Web defaults with a snake_case naming policy produce the property names that the service
        // parses.
        return JsonSerializer.Serialize(signed, new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
    }

    /// <summary>
    /// Null until the xray script has written its marker.
    /// </summary>
    public int? XrayPid() => Network.XrayPid();

    public void Dispose()
    {
        foreach (var provider in providers) provider.Dispose();
        // ArgumentException means the process has already exited.
        if (XrayPid() is { } pid) try { Process.GetProcessById(pid).Kill(true); } catch (ArgumentException) { }
        Signer.Dispose();
        // An IOException on deletion is ignored, so Dispose itself does not throw for that.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Every install is counted and fails with errorCode. The default, HandshakeFailed, is the case
/// that falls back to REALITY. Observe always reports clean, and Reconcile fails with
/// ServiceStillPresent when cleanAfterFailure is false.
/// </summary>
internal sealed class FakeAwgOperations(string errorCode = "HandshakeFailed", bool cleanAfterFailure = true) : IPrivilegedTunnelOperations
{
    public int Installs;
    private static readonly TunnelArtifacts Artifacts = new("RenleBexAwg", "RenleBexAwg", 11);

    public Task<TunnelOperationResult> InstallAndConfirmAsync(Guid operationId, ConnectPayload payload, CancellationToken token)
    { Installs++; return Task.FromResult(TunnelOperationResult.Failed(errorCode, Artifacts)); }

    public Task<TunnelObservation> ObserveAsync(TunnelArtifacts? artifacts, CancellationToken token) =>
        Task.FromResult(TunnelObservation.Clean(DateTimeOffset.UtcNow));

    public Task<TunnelOperationResult> ReconcileToCleanAsync(TunnelArtifacts? artifacts, CancellationToken token) =>
        Task.FromResult(cleanAfterFailure ? TunnelOperationResult.Clean(DateTimeOffset.UtcNow) : TunnelOperationResult.Failed("ServiceStillPresent"));
}

/// <summary>Persistent WFP filters by lease: the bootstrap trio and the TUN pair.</summary>
internal sealed class FakeRealityWfpNative : IWindowsRealityWfpNative
{
    public readonly Dictionary<string, ulong?> Leases = [];
    /// <summary>
    /// A bootstrap lease has no adapter LUID until BindExactTunnel sets one.
    /// </summary>
    public void InstallBootstrapLease(string leaseId, string executablePath, IPAddress endpoint) => Leases[leaseId] = null;
    public void BindExactTunnel(string leaseId, ulong adapterLuid)
    {
        // Binding requires an existing bootstrap lease, so binding before bootstrap fails as it
        // would on the real seam.
        if (!Leases.ContainsKey(leaseId)) throw new InvalidOperationException("REALITY WFP bootstrap is not exact.");
        Leases[leaseId] = adapterLuid;
    }
    public RealityWfpLeaseObservation InspectExactLease(string leaseId) =>
        Leases.TryGetValue(leaseId, out var luid) ? new(true, luid is not null, luid) : new(false, false, null);
    public void RemoveExactLease(string leaseId) => Leases.Remove(leaseId);
    /// <summary>
    /// Counts 3 filters per unbound lease and 5 per bound lease. For example, one lease of each
    /// kind gives 8.
    /// </summary>
    public int CountOwnedFilters() => Leases.Values.Sum(value => value is null ? 3 : 5);
    public void RemoveAllOwnedFilters() => Leases.Clear();
}

internal sealed class FakeRealityEndpointRoute : IRealityEndpointRouteAuthority
{
    /// <summary>
    /// Receipts are records, so the set compares them by value. Acquiring the same endpoint twice
    /// stores a single entry, and Release removes by value.
    /// </summary>
    public readonly HashSet<RealityEndpointRouteReceipt> Routes = [];
    public Task<RealityEndpointRouteReceipt> AcquireAsync(string endpointIpv4, CancellationToken token)
    {
        var receipt = new RealityEndpointRouteReceipt(endpointIpv4, 5, 5, "127.0.0.1", WindowsRealityEndpointRouteAuthority.OwnedMetric);
        Routes.Add(receipt);
        return Task.FromResult(receipt);
    }
    public Task<bool> IsPresentAsync(RealityEndpointRouteReceipt receipt, CancellationToken token) => Task.FromResult(Routes.Contains(receipt));
    public Task ReleaseAsync(RealityEndpointRouteReceipt receipt, CancellationToken token) { Routes.Remove(receipt); return Task.CompletedTask; }
}

/// <summary>The TUN adapter, its two /0 routes and its DNS exist while the process that wrote tun.up lives.</summary>
internal sealed class FakeRealityNetworkNative(string marker) : IWindowsRealityNetworkNative
{
    public const ulong Luid = 77;
    public bool TunSuppressed;

    /// <summary>
    /// The marker holds the output of echo $$, which ends in a newline. int.TryParse accepts that
    /// trailing whitespace, and a missing or unparsable file gives null.
    /// </summary>
    public int? XrayPid() => File.Exists(marker) && int.TryParse(File.ReadAllText(marker), out var pid) ? pid : null;

    private bool Up()
    {
        // The TUN counts as up only when not suppressed and the marker PID names a process that is
        // still running.
        if (TunSuppressed || XrayPid() is not { } pid) return false;
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    public IReadOnlyList<RealityAdapterSnapshot> InventoryAdapters() =>
        Up() ? [new("Ethernet", 5), new(WindowsRealityNativeAuthority.AdapterName, Luid)] : [new("Ethernet", 5)];
    /// <summary>
    /// Two routes on the TUN while it is up, differing only in their flag, plus one route on
    /// interface 5 at all times.
    /// </summary>
    public IReadOnlyList<RealityRouteSnapshot> InventoryRoutes() => Up() ? [new(Luid, false, 0), new(Luid, true, 0), new(5, false, 0)] : [new(5, false, 0)];
    /// <summary>
    /// DNS is reported only for the TUN LUID, and only while it is up.
    /// </summary>
    public IReadOnlyList<string> ReadDns(ulong adapterLuid) => adapterLuid == Luid && Up() ? [RealityTestRig.Dns] : [];
}

internal sealed class FakeUnderlay : IWindowsRealityUnderlayResolver
{
    /// <summary>
    /// Always resolves to "Ethernet", which is what ends up in the xray config.
    /// </summary>
    public string Resolve(uint interfaceIndex, string forbiddenInterfaceName) => "Ethernet";
}

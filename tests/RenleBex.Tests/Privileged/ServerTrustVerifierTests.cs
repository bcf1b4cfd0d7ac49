/*
 * Checks that ServerTrustVerifier accepts a server process only when it matches the installed
 * service registration, the signed policy and the artifact check, with one PrivilegedTrustWorld
 * object serving as all five sources the verifier reads. The world starts consistent, so the
 * success test uses it unchanged, while each rejection case alters one field and expects a named
 * reason. Process and manifest handles are counted up on retain or load and down on dispose, which
 * lets the tests prove that a lease or a failed verification leaves nothing open.
 */
using RenleBex.Privileged.Client;

namespace RenleBex.Tests.Privileged;

// The OS sources behind ServerTrustVerifier, as one mutable fake world of an installed service.
public sealed class PrivilegedTrustWorld : IServerProcessSource, IServiceRegistrationSource, IPrivilegedPathVerifier, ISignedPolicyManifestSource, IArtifactTrustVerifier
{
    public const uint Pid = 812;
    public static readonly string ServicePath = ServerTrustVerifier.CanonicalServicePath();
    /// <summary>
    /// CreationIdentity is what the retained process reports and must match the registration.
    /// LaterCreationIdentity is what a fresh lookup by pid returns, so changing only it models the
    /// process identity changing after it was first read, which the verifier reports as
    /// CreationIdentityChanged.
    /// </summary>
    public string ImagePath = ServicePath, CreationIdentity = "01DA0000000000AA", LaterCreationIdentity = "01DA0000000000AA";
    public ServiceRegistration Registration = new(Pid, "01DA0000000000AA", "LocalSystem", ServicePath);
    /// <summary>
    /// A lowercase 64-character hash and an uppercase 40-character thumbprint. The success test
    /// checks that both reach the artifact check unchanged, while a non-hex hash or a
    /// non-thumbprint signer is rejected as PolicyShape.
    /// </summary>
    public ServiceTrustPolicy Policy = new(ServicePath, new string('a', 64), new string('B', 40));
    public bool SecurePath = true;
    public ArtifactTrustResult Artifact = new(true, true, true);
    public Exception? ManifestError;
    public int OpenProcesses, OpenManifests;
    public (string Sha256, string Signer)? ArtifactAsked;

    public IRetainedServerProcess Retain(uint processId) { Interlocked.Increment(ref OpenProcesses); return new Process(this, processId); }
    public string GetCreationIdentity(uint processId) => LaterCreationIdentity;
    /// <summary>
    /// Only ServerTrustVerifier.ServiceName resolves and any other name throws, so the verifier
    /// must look the service up by that exact name.
    /// </summary>
    public ServiceRegistration Read(string serviceName) => serviceName == ServerTrustVerifier.ServiceName ? Registration : throw new InvalidOperationException();
    /// <summary>
    /// This is true only for the exact canonical path. The rejection cases that change a path still
    /// expect ExecutablePath rather than PathSecurity, so the path comparisons decide first.
    /// </summary>
    public bool IsSecureNoReparsePath(string path) => SecurePath && path == ServicePath;
    public ValueTask<IRetainedPolicyManifest> LoadAsync(CancellationToken cancellationToken)
    {
        // A configured error is thrown before the counter rises, so a failed load leaves
        // OpenManifests at zero. The rejection test then also requires the process retained
        // earlier to be released.
        if (ManifestError is not null) throw ManifestError;
        Interlocked.Increment(ref OpenManifests);
        return ValueTask.FromResult<IRetainedPolicyManifest>(new Manifest(this));
    }
    public ValueTask<ArtifactTrustResult> VerifyAsync(IRetainedServerProcess process, string sha256, string signerThumbprint, CancellationToken cancellationToken)
    {
        ArtifactAsked = (sha256, signerThumbprint);
        // Only the expected pid gets the configured result; any other pid gets the type's default
        // value.
        return ValueTask.FromResult(process.ProcessId == Pid ? Artifact : default);
    }

    private sealed class Process(PrivilegedTrustWorld world, uint pid) : IRetainedServerProcess
    {
        public uint ProcessId => pid;
        public string CreationIdentity => world.CreationIdentity;
        public string ImagePath => world.ImagePath;
        public void Dispose() => Interlocked.Decrement(ref world.OpenProcesses);
    }
    private sealed class Manifest(PrivilegedTrustWorld world) : IRetainedPolicyManifest
    {
        public ServiceTrustPolicy Policy => world.Policy;
        public void Dispose() => Interlocked.Decrement(ref world.OpenManifests);
    }
}

public sealed class ServerTrustVerifierTests
{
    /// <summary>
    /// The same world fills all five constructor dependencies.
    /// </summary>
    private static ServerTrustVerifier Verifier(PrivilegedTrustWorld world) => new(world, world, world, world, world);

    [Fact]
    public async Task InstalledSignedService_IsVerified_AndItsLeaseHoldsProcessAndManifestOpen()
    {
        var world = new PrivilegedTrustWorld();
        var lease = await Verifier(world).VerifyAsync(PrivilegedTrustWorld.Pid, default);
        Assert.Equal((new string('a', 64), new string('B', 40)), world.ArtifactAsked);
        // While the lease lives, exactly one process handle and one manifest are open.
        Assert.Equal((1, 1), (world.OpenProcesses, world.OpenManifests));
        lease.Dispose();
        // Disposing twice must still end at zero, so the lease releases its handles only once; a
        // second release would drive both counters to minus one.
        lease.Dispose();
        Assert.Equal((0, 0), (world.OpenProcesses, world.OpenManifests));
    }

    /// <summary>
    /// Each entry changes one thing in an otherwise consistent world and names the expected reason.
    /// ExecutablePath appears three times because the image path, the registration path and the
    /// policy path are each checked separately.
    /// </summary>
    public static TheoryData<string, Action<PrivilegedTrustWorld>> Rejections => new()
    {
        { "ProcessIdentity", w => w.Registration = w.Registration with { ProcessId = 900 } },
        { "CreationIdentity", w => w.CreationIdentity = "01DA0000000000AB" },
        { "ServiceAccount", w => w.Registration = w.Registration with { Account = @"NT AUTHORITY\LocalService" } },
        { "ExecutablePath", w => w.ImagePath = Path.Combine(Path.GetTempPath(), "RenleBex.TunnelService.exe") },
        { "ExecutablePath", w => w.Registration = w.Registration with { ExecutablePath = PrivilegedTrustWorld.ServicePath + ".old" } },
        { "ExecutablePath", w => w.Policy = w.Policy with { ExecutablePath = "RenleBex.TunnelService.exe" } },
        { "PathSecurity", w => w.SecurePath = false },
        { "PolicyShape", w => w.Policy = w.Policy with { Sha256 = new string('g', 64) } },
        { "PolicyShape", w => w.Policy = w.Policy with { SignerThumbprint = "unsigned" } },
        { "ArtifactHash", w => w.Artifact = w.Artifact with { HashValid = false } },
        { "ArtifactSigner", w => w.Artifact = w.Artifact with { SignerValid = false } },
        { "FileIdentity", w => w.Artifact = w.Artifact with { FileIdentityValid = false } },
        { "CreationIdentityChanged", w => w.LaterCreationIdentity = "01DA0000000000FF" },
        { "InvalidData-SignerMismatch", w => w.ManifestError = new InvalidDataException("SignerMismatch") },
        { "UnauthorizedAccessException", w => w.ManifestError = new UnauthorizedAccessException() },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public async Task AnyMismatch_IsRejectedWithItsReason_AndReleasesWhatItHeld(string reason, Action<PrivilegedTrustWorld> mutate)
    {
        var world = new PrivilegedTrustWorld();
        mutate(world);
        var error = await Assert.ThrowsAsync<ServiceTrustException>(async () => await Verifier(world).VerifyAsync(PrivilegedTrustWorld.Pid, default));
        Assert.Equal((ClientFailure.TrustUnresolved, reason), (error.Failure, error.Reason));
        // Whatever stage rejects, including a manifest that fails to load, both counters must be
        // back at zero.
        Assert.Equal((0, 0), (world.OpenProcesses, world.OpenManifests));
    }

    [Fact]
    public async Task VerifyingThroughAPipeConnection_UsesTheServerProcessIdOfThatPipe()
    {
        var world = new PrivilegedTrustWorld();
        IServerTrustVerifier verifier = Verifier(world);
        using (await verifier.VerifyAsync(new PrivilegedTrustConnection(PrivilegedTrustWorld.Pid), default)) { }
        // Pid 813 differs from the registered 812, so the reason shows that the pipe's server pid
        // is what reaches the process identity check.
        var error = await Assert.ThrowsAsync<ServiceTrustException>(async () => await verifier.VerifyAsync(new PrivilegedTrustConnection(PrivilegedTrustWorld.Pid + 1), default));
        Assert.Equal("ProcessIdentity", error.Reason);
        // A token cancelled before the call must surface as OperationCanceledException, not as a
        // ServiceTrustException.
        await Assert.ThrowsAsync<OperationCanceledException>(async () => await verifier.VerifyAsync(PrivilegedTrustWorld.Pid, new CancellationToken(true)));
    }

    private sealed class PrivilegedTrustConnection(uint pid) : IPipeConnection
    {
        public Stream Stream => Stream.Null;
        public uint GetServerProcessId() => pid;
        public void Dispose() { }
    }
}

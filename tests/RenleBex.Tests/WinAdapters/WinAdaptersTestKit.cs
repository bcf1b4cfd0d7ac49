/*
 * Shared harness for the WinAdapters tests. StartAsync makes a temp folder and starts BackendStub
 * with one account and optional servers. It then points the data-folder and API base URL variables
 * at them. DisposeAsync stops the stub, deletes the trust file, restores the variables and removes
 * the folder. Repository wires the production repository to a FakePrivilegedService, which records
 * every privileged call and answers with statuses the tests can set.
 */
using System.Security.Cryptography;
using RenleBex.Backend;
using RenleBex.Privileged.Protocol;
using RenleBex.WinAdapters;

namespace RenleBex.Tests.WinAdapters;

/// <summary>
/// Tests in this collection run one after another because they share process-wide environment
/// variables and TrustFile.
/// </summary>
[CollectionDefinition("CredentialStore", DisableParallelization = true)]
public sealed class CredentialStoreCollection
{
}

// The backend stand-in on a free loopback port, with the per-user data folder
// and the API base URL setting pointed at a private temp folder and at it.
internal sealed class WinAdaptersBackend : IAsyncDisposable
{
    public const string Email = "user@example.com";
    public const string Password = "correct horse";
    private static readonly string[] Variables = ["XDG_DATA_HOME", "LOCALAPPDATA", "RENLEBEX_API_BASE_URL"];
    /// <summary>
    /// Field initializers run in the constructor, which StartAsync calls before setting the
    /// variables. DisposeAsync therefore restores the earlier values, and a null value removes the
    /// variable.
    /// </summary>
    private readonly Dictionary<string, string?> saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly string dataHome;

    private WinAdaptersBackend(BackendStub backend, string dataHome) => (Backend, this.dataHome) = (backend, dataHome);

    public BackendStub Backend { get; }
    public string StoreFile => Path.Combine(dataHome, "RenleBex", "credentials.dat");
    /// <summary>
    /// Sits beside the test binaries and is shared by every instance, so DisposeAsync deletes it
    /// after each test.
    /// </summary>
    public static string TrustFile => Path.Combine(AppContext.BaseDirectory, "probe-plan-trust.json");
    // Written at start, as --transport-profile-trust-out writes it for the tunnel service.
    public string TransportProfileTrustFile => Path.Combine(dataHome, "transport-profile-trust.json");

    public static async Task<WinAdaptersBackend> StartAsync(params BackendServer[] servers)
    {
        string dataHome = Directory.CreateTempSubdirectory("renlebex-winadapters-").FullName;
        // The account matches Email and Password. The trust output folder is the temp folder,
        // where TransportProfileTrustFile looks.
        var options = new BackendStubOptions { Accounts = { new BackendAccount(Email, Password) }, TransportProfileTrustOut = dataHome + "/" };
        // When no servers are passed, the stub keeps its own server list, which the tests rely on
        // for "frankfurt".
        if (servers.Length > 0) options.Servers = servers.ToList();
        var scope = new WinAdaptersBackend(await BackendStub.StartAsync(options), dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", scope.dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", scope.dataHome);
        Environment.SetEnvironmentVariable("RENLEBEX_API_BASE_URL", scope.Backend.BaseUrl);
        return scope;
    }

    // The app's engine: the production graph over the real ServiceTunnelClient,
    // with the privileged service faked at its protocol seam.
    public static NativeAmneziaWgVpnRepository Repository(FakePrivilegedService service)
        => new(null, new ServiceTunnelClient(service));

    /// <summary>
    /// The caller owns the returned client and must dispose it.
    /// </summary>
    public async Task<RenleBexApiClient> SignInAsync()
    {
        var client = new RenleBexApiClient(new SecureCredentialStore());
        await client.LoginAsync(Email, Password);
        return client;
    }

    // Ends the stored session on the server only, as an expiry would.
    public async Task ExpireSessionAsync()
    {
        var store = new SecureCredentialStore();
        using var http = new HttpClient();
        // Uses the stored cookie and CSRF token and leaves the local store untouched.
        using var request = new HttpRequestMessage(HttpMethod.Post, Backend.BaseUrl + "/api/auth/logout");
        request.Headers.Add("Cookie", store.SessionCookie);
        request.Headers.Add("X-CSRF-Token", store.CsrfToken);
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    // The app's probe-plan-trust.json (read by InstalledProbePlanTrust.Load), by the stand-in's writer.
    public void WriteTrust(byte[]? signingKey = null, string hostSuffix = "") =>
        TrustFiles.WriteProbePlanTrust(TrustFile, signingKey ?? Backend.ProbePlanSubjectPublicKeyInfo,
            Backend.Reflectors.Select(reflector => reflector with { Host = reflector.Host + hostSuffix }));

    /// <summary>
    /// A fresh P-256 public key with no link to the backend's signing key.
    /// </summary>
    public static byte[] ForeignSigningKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo();

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds. The final assert makes a timeout
        // fail the test instead of hanging it.
        for (int attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        await Backend.DisposeAsync();
        // File.Delete does not throw when no trust was written.
        File.Delete(TrustFile);
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(dataHome, recursive: true);
    }
}

// The privileged Windows service at ServiceTunnelClient's protocol seam.
internal sealed class FakePrivilegedService : IServiceProtocolClient
{
    /// <summary>
    /// Locked in Reply, because a held connect and a cancel-driven Disconnect can record calls at
    /// the same time.
    /// </summary>
    public List<PrivilegedOperation> Calls { get; } = new();
    public ConnectPayload? Connected { get; private set; }
    public ConnectTransportProfilePayload? ProfileConnected { get; private set; }
    public PrivilegedErrorCode ConnectError { get; set; }
    public PrivilegedStatus StatusReply { get; set; } = PrivilegedStatus.Running;
    public PrivilegedStatus DisconnectReply { get; set; } = PrivilegedStatus.Disconnected;
    public PrivilegedStatus ReconcileReply { get; set; } = PrivilegedStatus.Clean;
    public bool HoldConnect { get; set; }

    public async ValueTask<PrivilegedResponse> ConnectAsync(Guid id, ConnectPayload payload, CancellationToken token)
    {
        // Set before any wait, so tests can tell the call has arrived even while it is held.
        Connected = payload;
        // Records Connect and marks the reply as failed when ConnectError is anything other than
        // None.
        var reply = Reply(PrivilegedOperation.Connect, PrivilegedStatus.Connected, ConnectError);
        // The infinite delay throws once the token is cancelled, so a held call never returns its
        // reply, though Connect stays in Calls.
        if (HoldConnect) await Task.Delay(Timeout.Infinite, token);
        return reply;
    }

    /// <summary>
    /// Always answers Connected with no error; ConnectError affects only the plain connect.
    /// </summary>
    public ValueTask<PrivilegedResponse> ConnectTransportProfileAsync(Guid id, ConnectTransportProfilePayload payload, CancellationToken token)
    {
        ProfileConnected = payload;
        return ValueTask.FromResult(Reply(PrivilegedOperation.ConnectTransportProfile, PrivilegedStatus.Connected));
    }

    public ValueTask<PrivilegedResponse> StatusAsync(Guid id, CancellationToken token)
        => ValueTask.FromResult(Reply(PrivilegedOperation.Status, StatusReply));

    public ValueTask<PrivilegedResponse> DisconnectAsync(Guid id, CancellationToken token)
        => ValueTask.FromResult(Reply(PrivilegedOperation.Disconnect, DisconnectReply));

    public ValueTask<PrivilegedResponse> ReconcileAsync(Guid id, CancellationToken token)
        => ValueTask.FromResult(Reply(PrivilegedOperation.Reconcile, ReconcileReply));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private PrivilegedResponse Reply(PrivilegedOperation operation, PrivilegedStatus status, PrivilegedErrorCode error = PrivilegedErrorCode.None)
    {
        lock (Calls) Calls.Add(operation);
        // Each reply gets a new Guid, and its success flag is true exactly when the error is None.
        return new(1, Guid.NewGuid(), operation, error == PrivilegedErrorCode.None, status, error);
    }
}

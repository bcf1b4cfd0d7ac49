// Stand-in for the RenleBex backend API: starts the in-memory backend on
// 127.0.0.1, in process for tests or from Program.Main, with its own probe-plan and
// transport-profile signing keys and one UDP echo reflector per catalog server.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace RenleBex.Backend;

public sealed record BackendAccount(string Email, string Password);

public sealed record BackendServer(
    string Id,
    string Name,
    string CountryCode,
    string City,
    bool Available = true,
    int AutomaticRank = 0,
    int ReflectorDelayMs = 0);

public sealed record BackendReflector(string Id, string ServerId, string Host, IPEndPoint EndPoint);

public sealed record RecordedTransportDiagnostic(long DeviceId, JsonElement Event, DateTimeOffset ReceivedAt);

public sealed record BackendGamingSession(long DeviceId, string SessionId, string ServerId, int ProbePlanRevision, bool Terminated);

public sealed class BackendStubOptions
{
    // 0 binds a free port.
    public int Port { get; set; }

    public IList<BackendAccount> Accounts { get; set; } = new List<BackendAccount>();

    public IList<BackendServer> Servers { get; set; } = new List<BackendServer>
    {
        new("helsinki", "Helsinki", "FI", "Helsinki", AutomaticRank: 1),
        new("frankfurt", "Frankfurt", "DE", "Frankfurt", AutomaticRank: 2),
        new("amsterdam", "Amsterdam", "NL", "Amsterdam", AutomaticRank: 3),
    };

    // When set, the probe-plan trust file for this run is written there at start.
    public string? ProbePlanTrustOut { get; set; }

    // When set, the transport-profile trust file for this run is written there at start.
    public string? TransportProfileTrustOut { get; set; }

    // When set (with UpdateVersion), GET /api/updates/windows/latest publishes this installer.
    public string? UpdateInstallerPath { get; set; }

    public string? UpdateVersion { get; set; }

    public string UpdateSignerThumbprint { get; set; } = "";

    public string UpdateNotes { get; set; } = "";

    public bool UpdateMandatory { get; set; }
}

public sealed class BackendStub : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly BackendApi api;
    private int stopped;

    private BackendStub(WebApplication app, BackendApi api, string baseUrl)
    {
        this.app = app;
        this.api = api;
        BaseUrl = baseUrl;
    }

    // http://127.0.0.1:PORT, without a trailing slash.
    public string BaseUrl { get; }

    public byte[] ProbePlanSubjectPublicKeyInfo => api.Signer.SubjectPublicKeyInfo.ToArray();

    public IReadOnlyList<BackendReflector> Reflectors => api.Reflectors;

    public IReadOnlyList<RecordedTransportDiagnostic> TransportDiagnostics => api.SnapshotDiagnostics();

    public IReadOnlyList<BackendGamingSession> GamingSessions => api.SnapshotGamingSessions();

    public static async Task<BackendStub> StartAsync(BackendStubOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(BackendStub).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<ConsoleLifetimeOptions>(lifetime => lifetime.SuppressStatusMessages = true);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port));
        var app = builder.Build();
        var api = new BackendApi(options);
        try
        {
            api.Map(app);
            await app.StartAsync(cancellationToken);
            string address = app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()!.Addresses.First();
            var uri = new Uri(address);
            string baseUrl = $"http://127.0.0.1:{uri.Port}";
            api.PublicBaseUrl = baseUrl;
            if (options.ProbePlanTrustOut is { } trustPath)
            {
                TrustFiles.WriteProbePlanTrust(trustPath, api.Signer.SubjectPublicKeyInfo, api.Reflectors);
            }
            if (options.TransportProfileTrustOut is { } profileTrustPath)
            {
                TrustFiles.WriteTransportProfileTrust(profileTrustPath, api.ProfileSigner.SubjectPublicKeyInfo, minimumRevision: 1);
            }
            return new BackendStub(app, api, baseUrl);
        }
        catch
        {
            await app.DisposeAsync();
            api.Dispose();
            throw;
        }
    }

    // Completes when the host stops (Ctrl+C, SIGTERM or StopAsync).
    public Task WaitForShutdownAsync(CancellationToken cancellationToken = default) =>
        app.WaitForShutdownAsync(cancellationToken);

    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        try { await app.StopAsync(); }
        finally
        {
            await app.DisposeAsync();
            api.Dispose();
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}

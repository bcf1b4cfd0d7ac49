// Stand-in for the RenleBex backend API: the HTTP endpoints that
// RenleBexApiClient calls, doing their work on in-memory accounts, sessions, devices,
// provisioning, diagnostics and gaming sessions. Errors are {"detail": "..."}.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenleBex.Core.Transport;

namespace RenleBex.Backend;

internal sealed class BackendApi : IDisposable
{
    private const string CookieName = "renlebex_session";
    private const string SessionItem = "renlebex.session";
    private const string ProbeSuffix = ".probe.renlebex.example";
    private const int SampleCount = 5;
    private static readonly TimeSpan PerSampleTimeout = TimeSpan.FromMilliseconds(1000);
    private static readonly TimeSpan ProbePlanLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TransportProfileLifetime = TimeSpan.FromHours(1);
    // Every server's AWG (and REALITY) endpoint: signed transport profiles allow port 443 only.
    private const string EndpointIpv4 = "127.0.0.1";
    private const int EndpointPort = 443;
    private const string Dns = "10.8.0.1";
    private static readonly DateTimeOffset RevisionEpoch = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly Regex StableId = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex SessionIdPattern = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly object sync = new();
    private readonly Dictionary<string, BackendAccount> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> ownerUserIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<long, Device> devices = new();
    private readonly List<ServerEntry> servers = new();
    private readonly List<IssuedPlan> plans = new();
    private readonly List<BackendGamingSession> gamingSessions = new();
    private readonly List<RecordedTransportDiagnostic> diagnostics = new();
    private readonly List<UdpEchoReflector> reflectorSockets = new();
    private readonly UpdateRelease? update;
    private long nextDeviceId = 1;
    private int nextAddress = 2;
    private int lastRevision;

    public BackendApi(BackendStubOptions options)
    {
        foreach (BackendAccount account in options.Accounts)
        {
            if (string.IsNullOrWhiteSpace(account.Email) || string.IsNullOrEmpty(account.Password))
                throw new ArgumentException("Accounts need an email and a password.");
            accounts[account.Email.Trim()] = account with { Email = account.Email.Trim() };
            ownerUserIds.TryAdd(account.Email.Trim(), ownerUserIds.Count + 1);
        }
        update = UpdateRelease.Load(options);
        var reflectors = new List<BackendReflector>();
        try
        {
            foreach (BackendServer server in options.Servers)
            {
                if (!StableId.IsMatch(server.Id) || server.Id == "automatic" || servers.Any(s => s.Server.Id == server.Id))
                    throw new ArgumentException($"Server id '{server.Id}' is not a unique stable id.");
                var socket = new UdpEchoReflector(server.ReflectorDelayMs);
                reflectorSockets.Add(socket);
                var reflector = new BackendReflector($"{server.Id}-udp", server.Id, $"{server.Id}-udp{ProbeSuffix}", socket.EndPoint);
                reflectors.Add(reflector);
                servers.Add(new ServerEntry(server, reflector, RandomKey(), Obfuscation.Create(),
                    Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
        Reflectors = reflectors;
    }

    public ProbePlanSigner Signer { get; } = new();

    public TransportProfileSigner ProfileSigner { get; } = new();

    public IReadOnlyList<BackendReflector> Reflectors { get; }

    public string PublicBaseUrl { get; set; } = "";

    public void Map(WebApplication app)
    {
        app.MapPost("/api/auth/login", (Delegate)LoginAsync);
        app.MapGet("/api/updates/windows/latest", LatestUpdate);
        app.MapGet("/api/updates/windows/installer", UpdateInstaller);

        var authed = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            Authenticate(context.HttpContext) ?? await next(context));
        authed.MapPost("/auth/logout", Logout);
        authed.MapPost("/devices", (Delegate)RegisterDeviceAsync);
        authed.MapGet("/devices", ListDevices);
        authed.MapPost("/devices/{id:long}/revoke", RevokeDevice);
        authed.MapGet("/vpn/servers", ListServers);
        authed.MapPost("/devices/{id:long}/provision", ProvisionAsync);
        authed.MapPost("/devices/{id:long}/transport-diagnostics", RecordDiagnosticAsync);
        authed.MapGet("/v2/devices/{id:long}/gaming/candidates", GamingCandidates);
        authed.MapPost("/v2/devices/{id:long}/gaming/probe-plans", IssueProbePlanAsync);
        authed.MapPost("/v2/devices/{id:long}/gaming/probe-plans/accept", AcceptProbePlanAsync);
        authed.MapPost("/v2/devices/{id:long}/gaming/sessions/lock", LockGamingSessionAsync);
        authed.MapPost("/v2/devices/{id:long}/gaming/sessions/{sessionId}/terminate", TerminateGamingSession);
        app.MapFallback(() => Error(404, "Not Found"));
    }

    // ---- sessions ----

    private IResult? Authenticate(HttpContext http)
    {
        string? id = http.Request.Cookies[CookieName];
        Session? session;
        lock (sync)
        {
            if (id is null || !sessions.TryGetValue(id, out session)) return Error(401, "Not authenticated");
        }
        if (HttpMethods.IsPost(http.Request.Method) && !FixedEquals(http.Request.Headers["X-CSRF-Token"].ToString(), session.CsrfToken))
        {
            return Error(403, "CSRF token missing or invalid");
        }
        http.Items[SessionItem] = session;
        return null;
    }

    private async Task<IResult> LoginAsync(HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryString(json, "email", out string email) || !TryString(json, "password", out string password))
            return Error(422, "email and password are required");
        if (!accounts.TryGetValue(email.Trim(), out BackendAccount? account) || !FixedEquals(password, account.Password))
            return Error(401, "Invalid email or password");
        var session = new Session(RandomToken(), RandomToken(), account.Email);
        lock (sync) sessions[session.Id] = session;
        http.Response.Cookies.Append(CookieName, session.Id, new CookieOptions { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax });
        return Results.Json(new { csrf_token = session.CsrfToken, email = account.Email }, Json);
    }

    private IResult Logout(HttpContext http)
    {
        lock (sync) sessions.Remove(SessionOf(http).Id);
        http.Response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
        return Results.NoContent();
    }

    // ---- devices ----

    private async Task<IResult> RegisterDeviceAsync(HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryString(json, "name", out string name) || !TryString(json, "platform", out string platform) ||
            !TryString(json, "public_key", out string publicKey))
            return Error(422, "name, platform and public_key are required");
        if (name.Length is < 1 or > 128 || platform.Length is < 1 or > 32)
            return Error(422, "name or platform is invalid");
        if (!IsCanonicalKey(publicKey)) return Error(422, "public_key must be canonical base64 of 32 bytes");
        Session session = SessionOf(http);
        lock (sync)
        {
            if (devices.Values.Any(device => device.RevokedAt is null && device.PublicKey == publicKey))
                return Error(409, "Device already registered");
            var device = new Device(nextDeviceId++, session.Email, name, platform, publicKey, DateTimeOffset.UtcNow);
            devices[device.Id] = device;
            return Results.Json(DeviceJson(device), Json, statusCode: 201);
        }
    }

    private IResult ListDevices(HttpContext http)
    {
        Session session = SessionOf(http);
        lock (sync)
        {
            return Results.Json(devices.Values.Where(device => Owns(session, device))
                .OrderByDescending(device => device.Id).Select(DeviceJson).ToArray(), Json);
        }
    }

    private IResult RevokeDevice(long id, HttpContext http)
    {
        lock (sync)
        {
            if (FindDevice(http, id, requireActive: false, out Device? device) is { } error) return error;
            device.RevokedAt ??= DateTimeOffset.UtcNow;
            EndGamingSessions(device.Id);
            return Results.Json(DeviceJson(device), Json);
        }
    }

    private static object DeviceJson(Device device) => new
    {
        id = device.Id,
        name = device.Name,
        platform = device.Platform,
        public_key = device.PublicKey,
        provisioning_state = device.AssignedVpnIp is null ? "pending" : "completed",
        assigned_vpn_ip = device.AssignedVpnIp,
        created_at = Timestamp(device.CreatedAt),
        revoked_at = device.RevokedAt is { } revoked ? Timestamp(revoked) : null,
        last_seen_at = device.LastSeenAt is { } seen ? Timestamp(seen) : null,
    };

    // ---- catalog and provisioning ----

    private IResult ListServers() => Results.Json(servers.Select(entry => new
    {
        id = entry.Server.Id,
        name = entry.Server.Name,
        country_code = entry.Server.CountryCode,
        city = entry.Server.City,
        available = entry.Server.Available,
        automatic_rank = entry.Server.AutomaticRank,
    }).ToArray(), Json);

    private async Task<IResult> ProvisionAsync(long id, HttpContext http)
    {
        string raw = await ReadTextAsync(http.Request);
        string? serverId = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            if (ParseObject(raw) is not { } json || !TryString(json, "server_id", out string requested))
                return Error(422, "server_id must be a string");
            serverId = requested;
        }
        lock (sync)
        {
            if (FindDevice(http, id, requireActive: true, out Device? device) is { } error) return error;
            ServerEntry? entry = serverId is null
                ? servers.Where(s => s.Server.Available).OrderBy(s => s.Server.AutomaticRank).FirstOrDefault()
                : servers.FirstOrDefault(s => s.Server.Id == serverId);
            if (entry is null) return serverId is null ? Error(503, "No server is available") : Error(404, "Server not found");
            if (!entry.Server.Available) return Error(409, "Server is unavailable");
            if (device.AssignedVpnIp is null)
            {
                if (nextAddress > 0xFFFE) return Error(503, "Address pool exhausted");
                if ((nextAddress & 0xFF) is 0 or 255) nextAddress += (nextAddress & 0xFF) == 0 ? 1 : 2;
                device.AssignedVpnIp = new IPAddress([10, 8, (byte)(nextAddress >> 8), (byte)nextAddress]).ToString();
                nextAddress++;
            }
            device.LastSeenAt = DateTimeOffset.UtcNow;
            Obfuscation o = entry.Obfuscation;
            // A measured (gaming) connect to the locked winner gets the signed profile that binds it.
            bool lockedWinner = serverId is not null &&
                gamingSessions.Any(s => s.DeviceId == device.Id && !s.Terminated && s.ServerId == entry.Server.Id);
            return Results.Json(new
            {
                assigned_vpn_ip = device.AssignedVpnIp,
                server_public_key = entry.PublicKey,
                endpoint = $"{EndpointIpv4}:{EndpointPort}",
                allowed_ips = "0.0.0.0/0, ::/0",
                dns = Dns,
                obfuscation = new { jc = o.Jc, jmin = o.Jmin, jmax = o.Jmax, s1 = o.S1, s2 = o.S2, s3 = o.S3, s4 = o.S4, h1 = o.H1, h2 = o.H2, h3 = o.H3, h4 = o.H4 },
                transport_profile = lockedWinner ? SignTransportProfile(device, entry) : (JsonElement?)null,
                server_id = entry.Server.Id,
            }, Json);
        }
    }

    // Caller holds sync. Profile fields the client also gets in the provisioning response carry the same values.
    private JsonElement SignTransportProfile(Device device, ServerEntry entry)
    {
        DateTimeOffset issuedAt = NextRevision();
        Obfuscation o = entry.Obfuscation;
        return ProfileSigner.Sign(new TransportProfileBody(
            1, Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)), lastRevision, issuedAt, issuedAt + TransportProfileLifetime,
            ownerUserIds[device.AccountEmail], device.Id, device.PublicKey, device.Platform, entry.Server.Id, "awg_then_vless_reality",
            [EndpointIpv4],
            new AwgTransportProfile(EndpointIpv4, EndpointPort, device.AssignedVpnIp!, ["0.0.0.0/0", "::/0"], [Dns], 1380, entry.PublicKey,
                new AwgObfuscationProfile(o.Jc, o.Jmin, o.Jmax, o.S1, o.S2, o.S3, o.S4, o.H1, o.H2, o.H3, o.H4)),
            new RealityTransportProfile(EndpointIpv4, EndpointPort, device.RealityUserId, entry.RealityPublicKey, entry.RealityShortId,
                "www.hetzner.com", "chrome", "xtls-rprx-vision", "raw", "none", "reality")));
    }

    private async Task<IResult> RecordDiagnosticAsync(long id, HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryString(json, "attempt_id", out _) || !TryString(json, "stage", out _) || !TryString(json, "outcome", out _))
            return Error(422, "attempt_id, stage and outcome are required");
        lock (sync)
        {
            if (FindDevice(http, id, requireActive: false, out Device? device) is { } error) return error;
            diagnostics.Add(new RecordedTransportDiagnostic(device.Id, json, DateTimeOffset.UtcNow));
            return Results.Json(new { accepted = true }, Json, statusCode: 202);
        }
    }

    // ---- gaming ----

    private IResult GamingCandidates(long id, HttpContext http)
    {
        lock (sync)
        {
            if (FindGamingDevice(http, id, out _) is { } error) return error;
            (object[] candidates, string snapshot) = CandidateSnapshot();
            if (candidates.Length < 2) return Error(503, "Measured selection is unavailable");
            return Results.Json(new { schema_version = 1, snapshot_sha256 = snapshot, candidates }, Json);
        }
    }

    private async Task<IResult> IssueProbePlanAsync(long id, HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryInt(json, "selection_policy_version", out int policy) ||
            !TryString(json, "candidate_snapshot_sha256", out string snapshotSha256))
            return Error(422, "selection_policy_version and candidate_snapshot_sha256 are required");
        if (policy != 2) return Error(422, "Unsupported selection policy version");
        lock (sync)
        {
            if (FindGamingDevice(http, id, out Device? device) is { } error) return error;
            (object[] candidates, string snapshot) = CandidateSnapshot();
            if (candidates.Length < 2) return Error(503, "Measured selection is unavailable");
            if (!FixedEquals(snapshotSha256, snapshot)) return Error(409, "Candidate snapshot is stale");
            DateTimeOffset issuedAt = NextRevision();
            PlanTarget[] targets = servers.Where(s => s.Server.Available)
                .OrderBy(s => s.Server.AutomaticRank).ThenBy(s => s.Server.Id, StringComparer.Ordinal)
                .Select(s => new PlanTarget(s.Reflector.Id, s.Reflector.Host, s.Reflector.EndPoint.Port, s.Server.Id))
                .ToArray();
            SignedPlan plan = Signer.Sign(lastRevision, issuedAt, issuedAt + ProbePlanLifetime, SampleCount, PerSampleTimeout, targets);
            plans.Add(new IssuedPlan(device.Id, plan));
            return Results.Json(new
            {
                envelope_version = ProbePlanSigner.EnvelopeVersion,
                key_id = Signer.KeyId,
                algorithm = ProbePlanSigner.Algorithm,
                signature_base64 = plan.SignatureBase64,
                envelope_sha256 = plan.EnvelopeSha256,
                plan = new
                {
                    schema_version = ProbePlanSigner.SchemaVersion,
                    revision = plan.Revision,
                    issued_at = Timestamp(plan.IssuedAt),
                    expires_at = Timestamp(plan.ExpiresAt),
                    sample_count = plan.SampleCount,
                    per_sample_timeout_ms = (int)plan.PerSampleTimeout.TotalMilliseconds,
                    targets = targets.Select(t => new
                    {
                        target_id = t.TargetId,
                        host = t.Host,
                        port = t.Port,
                        protocol = "udp_echo",
                        address_family = "ipv4",
                        candidate_node_id = t.CandidateNodeId,
                    }).ToArray(),
                },
            }, Json);
        }
    }

    private async Task<IResult> AcceptProbePlanAsync(long id, HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryInt(json, "revision", out int revision) || !TryString(json, "envelope_sha256", out string sha256))
            return Error(422, "revision and envelope_sha256 are required");
        lock (sync)
        {
            if (FindGamingDevice(http, id, out Device? device) is { } error) return error;
            IssuedPlan? issued = LivePlan(device.Id, revision, sha256);
            if (issued is null) return Error(409, "Probe plan is unknown or expired");
            issued.Accepted = true;
            return Results.Json(new { revision, envelope_sha256 = sha256, accepted = true }, Json);
        }
    }

    private async Task<IResult> LockGamingSessionAsync(long id, HttpContext http)
    {
        JsonElement? body = await ReadBodyAsync(http.Request);
        if (body is not { } json || !TryString(json, "session_intent_id", out string sessionId) ||
            !TryString(json, "server_id", out string serverId) || !TryInt(json, "probe_plan_revision", out int revision) ||
            !TryString(json, "probe_plan_sha256", out string sha256))
            return Error(422, "session_intent_id, server_id, probe_plan_revision and probe_plan_sha256 are required");
        if (!SessionIdPattern.IsMatch(sessionId)) return Error(422, "session_intent_id is invalid");
        lock (sync)
        {
            if (FindGamingDevice(http, id, out Device? device) is { } error) return error;
            IssuedPlan? issued = LivePlan(device.Id, revision, sha256);
            if (issued is not { Accepted: true }) return Error(409, "Probe plan is not accepted");
            if (!issued.Plan.Targets.Any(target => target.CandidateNodeId == serverId)) return Error(409, "Server is not in the probe plan");
            int existing = gamingSessions.FindIndex(s => s.SessionId == sessionId);
            if (existing >= 0)
            {
                BackendGamingSession prior = gamingSessions[existing];
                if (prior.DeviceId != device.Id || prior.ServerId != serverId || prior.Terminated)
                    return Error(409, "Gaming session is already locked");
            }
            else
            {
                EndGamingSessions(device.Id);
                gamingSessions.Add(new BackendGamingSession(device.Id, sessionId, serverId, revision, Terminated: false));
            }
            return Results.Json(new { session_id = sessionId, server_id = serverId, locked = true }, Json);
        }
    }

    private IResult TerminateGamingSession(long id, string sessionId, HttpContext http)
    {
        lock (sync)
        {
            if (FindDevice(http, id, requireActive: false, out Device? device) is { } error) return error;
            if (!gamingSessions.Any(s => s.DeviceId == device.Id && s.SessionId == sessionId))
                return Error(404, "Gaming session not found");
            EndGamingSessions(device.Id, only: sessionId);
            return Results.Json(new { session_id = sessionId, terminated = true }, Json);
        }
    }

    // Candidates are the available servers with their reflectors; the snapshot digest covers exactly that JSON.
    private (object[] Candidates, string Sha256) CandidateSnapshot()
    {
        object[] candidates = servers.Where(s => s.Server.Available)
            .OrderBy(s => s.Server.AutomaticRank).ThenBy(s => s.Server.Id, StringComparer.Ordinal)
            .Select(s => (object)new
            {
                server_id = s.Server.Id,
                name = s.Server.Name,
                country_code = s.Server.CountryCode,
                city = s.Server.City,
                automatic_rank = s.Server.AutomaticRank,
                reflectors = new[]
                {
                    new
                    {
                        id = s.Reflector.Id,
                        server_id = s.Server.Id,
                        host = s.Reflector.Host,
                        port = s.Reflector.EndPoint.Port,
                        protocol = "udp_echo",
                        address_family = "ipv4",
                    },
                },
            }).ToArray();
        byte[] canonical = JsonSerializer.SerializeToUtf8Bytes(candidates, Json);
        return (candidates, Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant());
    }

    // Caller holds sync. Probe plans and transport profiles share one rising revision (seconds since
    // RevisionEpoch, so it keeps rising across restarts); returns the issue time, whole seconds.
    private DateTimeOffset NextRevision()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var issuedAt = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        lastRevision = Math.Max(lastRevision + 1, (int)(issuedAt - RevisionEpoch).TotalSeconds);
        return issuedAt;
    }

    private IssuedPlan? LivePlan(long deviceId, int revision, string sha256) => plans.FirstOrDefault(p =>
        p.DeviceId == deviceId && p.Plan.Revision == revision && Sha256Pattern.IsMatch(sha256) &&
        FixedEquals(p.Plan.EnvelopeSha256, sha256) && p.Plan.ExpiresAt > DateTimeOffset.UtcNow);

    private void EndGamingSessions(long deviceId, string? only = null)
    {
        for (int i = 0; i < gamingSessions.Count; i++)
        {
            BackendGamingSession s = gamingSessions[i];
            if (s.DeviceId == deviceId && !s.Terminated && (only is null || s.SessionId == only))
                gamingSessions[i] = s with { Terminated = true };
        }
    }

    private IResult? FindGamingDevice(HttpContext http, long id, out Device device)
    {
        if (FindDevice(http, id, requireActive: true, out device) is { } error) return error;
        return string.Equals(device.Platform, "windows", StringComparison.Ordinal)
            ? null
            : Error(409, "Device does not support measured selection");
    }

    // Caller holds sync.
    private IResult? FindDevice(HttpContext http, long id, bool requireActive, out Device device)
    {
        Session session = SessionOf(http);
        if (!devices.TryGetValue(id, out device!) || !Owns(session, device)) return Error(404, "Device not found");
        if (requireActive && device.RevokedAt is not null) return Error(409, "Device is revoked");
        return null;
    }

    // ---- update feed ----

    private IResult LatestUpdate() => update is null
        ? Error(404, "No update is published")
        : Results.Json(new
        {
            channel = "stable",
            version = update.Version,
            url = PublicBaseUrl + "/api/updates/windows/installer",
            sha256 = update.Sha256,
            size = update.Size,
            mandatory = update.Mandatory,
            released_at = Timestamp(update.ReleasedAt),
            notes = update.Notes,
            signer_thumbprint = update.SignerThumbprint,
        }, Json);

    private IResult UpdateInstaller() => update is null
        ? Error(404, "No update is published")
        : Results.File(update.Path, "application/octet-stream", System.IO.Path.GetFileName(update.Path));

    // ---- state views for tests ----

    public IReadOnlyList<RecordedTransportDiagnostic> SnapshotDiagnostics()
    {
        lock (sync) return diagnostics.ToArray();
    }

    public IReadOnlyList<BackendGamingSession> SnapshotGamingSessions()
    {
        lock (sync) return gamingSessions.ToArray();
    }

    // ---- helpers ----

    private static IResult Error(int status, string detail) => Results.Json(new { detail }, Json, statusCode: status);

    private static Session SessionOf(HttpContext http) => (Session)http.Items[SessionItem]!;

    private static bool Owns(Session session, Device device) =>
        string.Equals(session.Email, device.AccountEmail, StringComparison.OrdinalIgnoreCase);

    private static string Timestamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static async Task<string> ReadTextAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static async Task<JsonElement?> ReadBodyAsync(HttpRequest request) => ParseObject(await ReadTextAsync(request));

    private static JsonElement? ParseObject(string raw)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static bool TryString(JsonElement json, string name, out string value)
    {
        value = json.TryGetProperty(name, out JsonElement item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
        return value.Length > 0;
    }

    private static bool TryInt(JsonElement json, string name, out int value)
    {
        value = 0;
        return json.TryGetProperty(name, out JsonElement item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out value);
    }

    private static bool FixedEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static bool IsCanonicalKey(string value)
    {
        if (value.Length != 44) return false;
        try { return Convert.ToBase64String(Convert.FromBase64String(value)) == value && Convert.FromBase64String(value).Length == 32; }
        catch (FormatException) { return false; }
    }

    private static string RandomKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public void Dispose()
    {
        foreach (UdpEchoReflector socket in reflectorSockets) socket.Dispose();
        reflectorSockets.Clear();
        Signer.Dispose();
        ProfileSigner.Dispose();
    }

    private sealed record Session(string Id, string CsrfToken, string Email);

    private sealed class Device(long id, string accountEmail, string name, string platform, string publicKey, DateTimeOffset createdAt)
    {
        public long Id { get; } = id;
        public string AccountEmail { get; } = accountEmail;
        public string Name { get; } = name;
        public string Platform { get; } = platform;
        public string PublicKey { get; } = publicKey;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public string? AssignedVpnIp { get; set; }
        public DateTimeOffset? RevokedAt { get; set; }
        public DateTimeOffset? LastSeenAt { get; set; }
        public string RealityUserId { get; } = Guid.NewGuid().ToString("D");
    }

    private sealed record ServerEntry(BackendServer Server, BackendReflector Reflector, string PublicKey, Obfuscation Obfuscation, string RealityPublicKey, string RealityShortId);

    private sealed class IssuedPlan(long deviceId, SignedPlan plan)
    {
        public long DeviceId { get; } = deviceId;
        public SignedPlan Plan { get; } = plan;
        public bool Accepted { get; set; }
    }

    // AmneziaWG junk-packet and header values within the privileged protocol's bounds.
    private sealed record Obfuscation(int Jc, int Jmin, int Jmax, int S1, int S2, int S3, int S4, string H1, string H2, string H3, string H4)
    {
        public static Obfuscation Create()
        {
            int jmin = RandomNumberGenerator.GetInt32(40, 80);
            int s1 = RandomNumberGenerator.GetInt32(15, 129), s2;
            do s2 = RandomNumberGenerator.GetInt32(15, 129); while (s2 == s1 + 56); // AmneziaWG needs S1 + 56 != S2
            var headers = new HashSet<uint>();
            while (headers.Count < 4) headers.Add((uint)RandomNumberGenerator.GetInt32(5, int.MaxValue));
            string[] h = headers.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Obfuscation(
                RandomNumberGenerator.GetInt32(3, 9), jmin, jmin + RandomNumberGenerator.GetInt32(10, 200),
                s1, s2, 0, 0,
                h[0], h[1], h[2], h[3]);
        }
    }

    private sealed record UpdateRelease(string Path, string Version, string Sha256, long Size, DateTimeOffset ReleasedAt, string Notes, string SignerThumbprint, bool Mandatory)
    {
        public static UpdateRelease? Load(BackendStubOptions options)
        {
            if (options.UpdateInstallerPath is not { } path) return null;
            if (string.IsNullOrWhiteSpace(options.UpdateVersion) || !System.Version.TryParse(options.UpdateVersion, out _))
                throw new ArgumentException("An update installer needs a version such as 1.2.3.");
            if (string.IsNullOrWhiteSpace(options.UpdateSignerThumbprint))
                throw new ArgumentException("An update installer needs its signer's certificate thumbprint.");
            string full = System.IO.Path.GetFullPath(path);
            using FileStream stream = File.OpenRead(full);
            string sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return new UpdateRelease(full, options.UpdateVersion, sha256, stream.Length, File.GetLastWriteTimeUtc(full),
                options.UpdateNotes, options.UpdateSignerThumbprint, options.UpdateMandatory);
        }
    }
}

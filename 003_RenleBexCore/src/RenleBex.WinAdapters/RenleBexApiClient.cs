/*
 * Wraps the backend's HTTP JSON API: login and logout, device registration, provisioning and
 * revocation, the server catalog, the gaming candidate, probe-plan and session calls, and
 * transport diagnostics. Every call except RecordTransportDiagnosticAsync goes through SendAsync.
 * SendAsync attaches the stored session cookie and, for every POST but login, the CSRF token, and
 * it turns non-2xx replies into ApiException with the server's detail text. LoginAsync fills the
 * credential store that later calls read, and LogoutAsync empties it. The static parsers validate
 * replies strictly and throw JsonException, KeyNotFoundException or InvalidOperationException on
 * shapes they reject.
 */
using RenleBex.Core;
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Gaming;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RenleBex.WinAdapters;

// Talks to the RenleBex backend using a cookie+CSRF session and JSON contracts.
// Server selection comes from GET /api/vpn/servers; peer configuration is
// issued by the server (POST /api/devices/{id}/provision).
public sealed class RenleBexApiClient : IGamingControlPlaneClient, IDisposable
{
    private const string DefaultBaseUrl = "https://renlebex.com";
    /// <summary>
    /// SendAsync reads the cookie and CSRF token from this store on every request, so an update
    /// made by login or logout applies to the next call.
    /// </summary>
    private readonly SecureCredentialStore credentials;
    private readonly string baseUrl;
    /// <summary>
    /// This client carries all SendAsync traffic. Its handler has cookies disabled, so the only
    /// Cookie header sent is the one copied from the credential store.
    /// </summary>
    private readonly HttpClient http;

    // One backend for all callers: RENLEBEX_API_BASE_URL overrides the default.
    public RenleBexApiClient(SecureCredentialStore credentials, string? baseUrl = null)
    {
        this.credentials = credentials;
        this.baseUrl = ResolveBaseUrl(baseUrl);
        // This 15-second timeout applies to every SendAsync call. An expired timeout surfaces as a
        // cancellation exception, not as ApiException.
        http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// The order of precedence is the explicit argument, then RENLEBEX_API_BASE_URL when it is not
    /// blank, then the default. Trailing slashes are trimmed because every path starts with '/', so
    /// a base ending in '/' still joins with a single slash.
    /// </summary>
    internal static string ResolveBaseUrl(string? baseUrl)
    {
        string? configured = Environment.GetEnvironmentVariable("RENLEBEX_API_BASE_URL");
        return (baseUrl ?? (string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured)).TrimEnd('/');
    }

    // POST /api/auth/login {email,password}; persists the session cookie + CSRF token.
    public async Task LoginAsync(string email, string password, CancellationToken ct = default)
    {
        string payload = JsonSerializer.Serialize(new { email, password });
        // No CSRF token exists before login, so the login request is sent without one.
        using var response = await SendAsync(HttpMethod.Post, "/api/auth/login", payload, sendCsrf: false, ct);
        // A 2xx reply without a Set-Cookie header is reported as a 502 ApiException before the
        // body is parsed.
        string cookie = ReadSessionCookie(response) ?? throw new ApiException(502, "Authentication response did not include a session cookie");
        JsonElement body = await ParseJsonAsync(response, ct);
        // A missing csrf_token key throws KeyNotFoundException from GetProperty, and only a JSON
        // null reaches this 502.
        string csrf = body.GetProperty("csrf_token").GetString()
            ?? throw new ApiException(502, "Authentication response did not include a CSRF token");
        credentials.Update(values => { values.SessionCookie = cookie; values.CsrfToken = csrf; });
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Any ApiException is swallowed, including the 401 raised when no CSRF token is stored.
        // The finally block clears the local session even when other exceptions, such as
        // cancellation, propagate.
        try { using var response = await SendAsync(HttpMethod.Post, "/api/auth/logout", null, sendCsrf: true, ct); }
        catch (ApiException) { }
        finally { credentials.ClearSession(); }
    }

    // POST /api/devices {name,platform,public_key}.
    // If the key is already registered (409), fall back to the account device list
    // and reuse the existing record rather than failing.
    public async Task<long> EnsureDeviceRegisteredAsync(string name, string platform, string publicKeyBase64, CancellationToken ct = default)
    {
        string payload = JsonSerializer.Serialize(new { name, platform, public_key = publicKeyBase64 });
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "/api/devices", payload, sendCsrf: true, ct);
            JsonElement body = await ParseJsonAsync(response, ct);
            // On first registration, the new device's ID is read from the 2xx reply body.
            return body.GetProperty("id").GetInt64();
        }
        catch (ApiException ex) when (ex.StatusCode == 409)
        {
            // Only a 409 takes this path. The key is matched by exact ordinal string equality
            // against each listed device's public_key.
            using var response = await SendAsync(HttpMethod.Get, "/api/devices", null, sendCsrf: false, ct);
            JsonElement devices = await ParseJsonAsync(response, ct);
            foreach (JsonElement device in devices.EnumerateArray())
            {
                if (device.GetProperty("public_key").GetString() == publicKeyBase64)
                {
                    return device.GetProperty("id").GetInt64();
                }
            }
            // When no listed device carries the key, the original 409 ApiException is rethrown
            // unchanged. Any other status code never reaches this catch.
            throw;
        }
    }

    // GET /api/vpn/servers -> current server catalog.
    public async Task<IReadOnlyList<VpnServer>> GetVpnServersAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/vpn/servers", null, sendCsrf: false, ct);
        return ParseVpnServers(await ParseJsonAsync(response, ct));
    }

    public async Task<GamingCandidateSnapshot> GetGamingCandidatesAsync(long deviceId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/api/v2/devices/{deviceId}/gaming/candidates", null, sendCsrf: false, ct);
        // ParseGamingCandidates rejects the reply unless it meets the schema, digest, uniqueness
        // and count rules.
        return ParseGamingCandidates(await ParseJsonAsync(response, ct));
    }

    public async Task<DownloadedProbePlan> IssueProbePlanAsync(
        long deviceId,
        string candidateSnapshotSha256,
        CancellationToken ct = default)
    {
        // The selection policy version is fixed at 2 on every request, and the caller supplies
        // only the snapshot digest.
        string payload = JsonSerializer.Serialize(new
        {
            selection_policy_version = 2,
            candidate_snapshot_sha256 = candidateSnapshotSha256
        });
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/api/v2/devices/{deviceId}/gaming/probe-plans",
            payload,
            sendCsrf: true,
            ct);
        // ParseDownloadedProbePlan throws if the stated envelope digest does not match the
        // contents it rebuilds.
        return ParseDownloadedProbePlan(await ParseJsonAsync(response, ct));
    }

    public async Task AcceptProbePlanAsync(
        long deviceId,
        int revision,
        string envelopeSha256,
        CancellationToken ct = default)
    {
        string payload = JsonSerializer.Serialize(new
        {
            revision,
            envelope_sha256 = envelopeSha256
        });
        // The reply body is never read. A 2xx status is the only sign of success, and any other
        // status throws from SendAsync.
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/api/v2/devices/{deviceId}/gaming/probe-plans/accept",
            payload,
            sendCsrf: true,
            ct);
    }

    public async Task LockGamingSessionAsync(
        long deviceId,
        GamingNodeSelectionDecision decision,
        CancellationToken ct = default)
    {
        // A null decision fails before any request is made. Its four fields map to the snake_case
        // keys of the lock payload.
        ArgumentNullException.ThrowIfNull(decision);
        string payload = JsonSerializer.Serialize(new
        {
            session_intent_id = decision.SessionId,
            server_id = decision.ServerId,
            probe_plan_revision = decision.ProbePlanRevision,
            probe_plan_sha256 = decision.ProbePlanSha256
        });
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/api/v2/devices/{deviceId}/gaming/sessions/lock",
            payload,
            sendCsrf: true,
            ct);
    }

    public async Task TerminateGamingSessionAsync(long deviceId, string sessionId, CancellationToken ct = default)
    {
        // sessionId is escaped so characters such as '/' or '?' stay inside one path segment.
        // deviceId is a number and needs no escaping.
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/api/v2/devices/{deviceId}/gaming/sessions/{Uri.EscapeDataString(sessionId)}/terminate",
            null,
            sendCsrf: true,
            ct);
    }


    // Submits one transport diagnostic event over an isolated short-timeout client.
    public async Task RecordTransportDiagnosticAsync(
        long deviceId,
        TransportDiagnosticEvent diagnostic,
        CancellationToken ct = default)
    {
        // The payload maps each diagnostic field to its snake_case key one to one.
        ArgumentNullException.ThrowIfNull(diagnostic);
        string payload = JsonSerializer.Serialize(new
        {
            attempt_id = diagnostic.AttemptId,
            sequence = diagnostic.Sequence,
            server_id = diagnostic.ServerId,
            transport = diagnostic.Transport,
            stage = diagnostic.Stage,
            outcome = diagnostic.Outcome,
            error_code = diagnostic.ErrorCode,
            duration_ms = diagnostic.DurationMs,
            app_version = diagnostic.AppVersion
        });
        // A fresh client with a 3-second timeout is used instead of the shared 15-second one, and
        // it is disposed when the method returns. Like the shared client, it has cookies disabled
        // and sends only the stored cookie.
        using var isolated = new HttpClient(new HttpClientHandler { UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(3) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            baseUrl + $"/api/devices/{deviceId}/transport-diagnostics");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        string? cookie = credentials.SessionCookie;
        if (cookie != null) request.Headers.TryAddWithoutValidation("Cookie", cookie);
        // Unlike SendAsync, this path always requires CSRF: with no token stored it throws
        // ApiException(401) before anything is sent.
        string csrf = credentials.CsrfToken ?? throw new ApiException(401, "Not authenticated");
        request.Headers.TryAddWithoutValidation("X-CSRF-Token", csrf);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Awaits here use ConfigureAwait(false). A non-2xx reply becomes ApiException with its
        // detail, as in SendAsync.
        using var response = await isolated.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new ApiException((int)response.StatusCode, TryReadDetail(raw));
        }
    }

    // POST /api/devices/{id}/provision -> peer configuration for the device,
    // optionally on a chosen server.
    public async Task<ProvisionedPeer> ProvisionDeviceAsync(
        long deviceId,
        string? serverId = null,
        CancellationToken ct = default)
    {
        // A null serverId sends the POST with no body, because CreateProvisionPayload returns null
        // for it.
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/api/devices/{deviceId}/provision",
            CreateProvisionPayload(serverId),
            sendCsrf: true,
            ct);
        return ParseProvisionedPeer(await ParseJsonAsync(response, ct));
    }

    /// <summary>
    /// Expects a top-level JSON array. Each element must carry all six properties with the right
    /// JSON kinds, otherwise GetProperty or the typed getter throws and no partial list is
    /// returned.
    /// </summary>
    internal static IReadOnlyList<VpnServer> ParseVpnServers(JsonElement response)
    {
        List<VpnServer> servers = new();
        foreach (JsonElement server in response.EnumerateArray())
        {
            servers.Add(new VpnServer(
                server.GetProperty("id").GetString()!,
                server.GetProperty("name").GetString()!,
                server.GetProperty("country_code").GetString()!,
                server.GetProperty("city").GetString()!,
                server.GetProperty("available").GetBoolean(),
                server.GetProperty("automatic_rank").GetInt32()));
        }
        return servers;
    }

    /// <summary>
    /// The checks run in order: schema_version must be 1, and snapshot_sha256 must be canonical
    /// lowercase hex. Server IDs must be unique under ordinal comparison, and every reflector's
    /// server_id must equal its candidate's. Each candidate needs at least one reflector, and the
    /// snapshot needs at least two candidates. For example, candidates A, A throws at the second A,
    /// and a single valid candidate throws after the loop.
    /// </summary>
    internal static GamingCandidateSnapshot ParseGamingCandidates(JsonElement response)
    {
        int schemaVersion = response.GetProperty("schema_version").GetInt32();
        if (schemaVersion != 1) throw new JsonException("Unsupported gaming candidate schema.");
        string snapshotSha256 = RequireLowerSha256(response.GetProperty("snapshot_sha256").GetString());
        ImmutableArray<GamingCandidate>.Builder candidates = ImmutableArray.CreateBuilder<GamingCandidate>();
        HashSet<string> serverIds = new(StringComparer.Ordinal);
        foreach (JsonElement item in response.GetProperty("candidates").EnumerateArray())
        {
            string serverId = item.GetProperty("server_id").GetString()
                ?? throw new JsonException("Missing gaming server ID.");
            if (!serverIds.Add(serverId)) throw new JsonException("Duplicate gaming candidate.");
            ImmutableArray<GamingProbeReflector>.Builder reflectors = ImmutableArray.CreateBuilder<GamingProbeReflector>();
            foreach (JsonElement reflector in item.GetProperty("reflectors").EnumerateArray())
            {
                string? reflectorServerId = reflector.GetProperty("server_id").GetString();
                if (!string.Equals(reflectorServerId, serverId, StringComparison.Ordinal))
                    throw new JsonException("Gaming reflector is bound to another server.");
                reflectors.Add(new GamingProbeReflector(
                    reflector.GetProperty("id").GetString()!, reflectorServerId!,
                    reflector.GetProperty("host").GetString()!, reflector.GetProperty("port").GetInt32(),
                    ParseProbeProtocol(reflector.GetProperty("protocol").GetString()),
                    ParseProbeAddressFamily(reflector.GetProperty("address_family").GetString())));
            }
            if (reflectors.Count == 0) throw new JsonException("Gaming candidate has no reflector.");
            candidates.Add(new GamingCandidate(serverId, item.GetProperty("name").GetString()!,
                item.GetProperty("country_code").GetString()!, item.GetProperty("city").GetString()!,
                item.GetProperty("automatic_rank").GetInt32(), reflectors.ToImmutable()));
        }
        if (candidates.Count < 2) throw new JsonException("Measured selection requires at least two candidates.");
        return new GamingCandidateSnapshot(schemaVersion, snapshotSha256, candidates.ToImmutable());
    }

    /// <summary>
    /// The plan fields sit under "plan", while the envelope fields (version, key ID, algorithm,
    /// signature) sit at the top level beside envelope_sha256. The digest is recomputed from the
    /// rebuilt envelope and must equal the stated value exactly, with no case folding.
    /// </summary>
    internal static DownloadedProbePlan ParseDownloadedProbePlan(JsonElement response)
    {
        JsonElement payload = response.GetProperty("plan");
        ImmutableArray<ProbeTarget>.Builder targets = ImmutableArray.CreateBuilder<ProbeTarget>();
        foreach (JsonElement item in payload.GetProperty("targets").EnumerateArray())
        {
            targets.Add(new ProbeTarget(
                item.GetProperty("target_id").GetString()!,
                item.GetProperty("host").GetString()!,
                item.GetProperty("port").GetInt32(),
                ParseProbeProtocol(item.GetProperty("protocol").GetString()),
                ParseProbeAddressFamily(item.GetProperty("address_family").GetString()),
                item.GetProperty("candidate_node_id").GetString()!));
        }
        ProbePlan plan = new(
            payload.GetProperty("schema_version").GetInt32(),
            payload.GetProperty("revision").GetInt32(),
            payload.GetProperty("issued_at").GetDateTimeOffset(),
            payload.GetProperty("expires_at").GetDateTimeOffset(),
            payload.GetProperty("sample_count").GetInt32(),
            TimeSpan.FromMilliseconds(payload.GetProperty("per_sample_timeout_ms").GetInt32()),
            targets.ToImmutable());
        SignedProbePlanEnvelope envelope = new(
            response.GetProperty("envelope_version").GetInt32(),
            response.GetProperty("key_id").GetString()!,
            response.GetProperty("algorithm").GetString()!,
            plan,
            response.GetProperty("signature_base64").GetString()!);
        string envelopeSha256 = RequireLowerSha256(
            response.GetProperty("envelope_sha256").GetString());
        if (!string.Equals(
                ProbePlanEnvelopeDigest.ComputeSha256(envelope),
                envelopeSha256,
                StringComparison.Ordinal))
        {
            throw new JsonException("Probe-plan envelope digest does not match its signed contents.");
        }
        return new(envelope, envelopeSha256);
    }

    /// <summary>
    /// Wire strings are matched case-sensitively, and any other value, including null, throws
    /// JsonException.
    /// </summary>
    private static ProbeProtocol ParseProbeProtocol(string? value) => value switch
    {
        "udp_echo" => ProbeProtocol.UdpEcho,
        "tcp_connect" => ProbeProtocol.TcpConnect,
        "https" => ProbeProtocol.Https,
        _ => throw new JsonException("Unsupported probe protocol.")
    };

    private static ProbeAddressFamily ParseProbeAddressFamily(string? value) => value switch
    {
        "ipv4" => ProbeAddressFamily.IPv4,
        "ipv6" => ProbeAddressFamily.IPv6,
        _ => throw new JsonException("Unsupported probe address family.")
    };

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f. An uppercase digest, a 63-character
    /// one or null all throw.
    /// </summary>
    private static string RequireLowerSha256(string? value)
    {
        if (value is not { Length: 64 } || value.Any(character =>
                !(character is >= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new JsonException("Expected canonical lowercase SHA-256.");
        }
        return value;
    }

    /// <summary>
    /// A null serverId yields a null body, which SendAsync treats as no content. Otherwise the
    /// payload is {"server_id":...}.
    /// </summary>
    internal static string? CreateProvisionPayload(string? serverId)
    {
        return serverId is null ? null : JsonSerializer.Serialize(new { server_id = serverId });
    }

    public async Task RevokeDeviceAsync(long deviceId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, $"/api/devices/{deviceId}/revoke", null, sendCsrf: true, ct);
    }

    /// <summary>
    /// endpoint is split at its last colon, so "[::1]:51820" gives host "[::1]" with its brackets
    /// kept and port 51820. int.Parse throws if the text after the colon is not a number. Every
    /// field is required except transport_profile.
    /// </summary>
    internal static ProvisionedPeer ParseProvisionedPeer(JsonElement response)
    {
        JsonElement obfuscation = response.GetProperty("obfuscation");
        string endpoint = response.GetProperty("endpoint").GetString()!;
        int colon = endpoint.LastIndexOf(':');
        return new(
            response.GetProperty("assigned_vpn_ip").GetString()!,
            response.GetProperty("server_public_key").GetString()!,
            endpoint[..colon],
            int.Parse(endpoint[(colon + 1)..]),
            response.GetProperty("allowed_ips").GetString()!,
            response.GetProperty("dns").GetString()!,
            obfuscation.GetProperty("jc").GetInt32(),
            obfuscation.GetProperty("jmin").GetInt32(),
            obfuscation.GetProperty("jmax").GetInt32(),
            obfuscation.GetProperty("s1").GetInt32(),
            obfuscation.GetProperty("s2").GetInt32(),
            obfuscation.GetProperty("s3").GetInt32(),
            obfuscation.GetProperty("s4").GetInt32(),
            obfuscation.GetProperty("h1").GetString()!,
            obfuscation.GetProperty("h2").GetString()!,
            obfuscation.GetProperty("h3").GetString()!,
            obfuscation.GetProperty("h4").GetString()!,
            ReadSignedTransportProfile(response));
    }


    // Returns the raw transport_profile object, or null when it is absent or
    // null; any other JSON kind is rejected.
    private static string? ReadSignedTransportProfile(JsonElement response)
    {
        // A missing key and an explicit JSON null are treated the same way.
        if (!response.TryGetProperty("transport_profile", out JsonElement profile) ||
            profile.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (profile.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("transport_profile must be an object or null.");
        }
        // GetRawText returns the object's JSON text exactly as it appeared in the reply, not a
        // re-serialized form.
        return profile.GetRawText();
    }


    // GET /api/devices -> list of the account's registered devices (with assigned VPN IP).
    public async Task<IReadOnlyList<DeviceSummary>> GetDevicesAsync(CancellationToken ct = default)
    {
        // The body is parsed directly rather than through ParseJsonAsync, so an empty body throws
        // here. The optional fields become null when absent, and when present they must be strings
        // or JSON null.
        using var response = await SendAsync(HttpMethod.Get, "/api/devices", null, sendCsrf: false, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        List<DeviceSummary> devices = new();
        foreach (JsonElement device in document.RootElement.EnumerateArray())
        {
            devices.Add(new DeviceSummary(
                device.GetProperty("id").GetInt64(),
                device.GetProperty("name").GetString()!,
                device.GetProperty("platform").GetString()!,
                device.TryGetProperty("assigned_vpn_ip", out JsonElement ip) ? ip.GetString() : null,
                device.GetProperty("provisioning_state").GetString()!,
                device.TryGetProperty("revoked_at", out JsonElement revoked) ? revoked.GetString() : null,
                device.GetProperty("created_at").GetString()!,
                device.TryGetProperty("last_seen_at", out JsonElement lastSeen) ? lastSeen.GetString() : null));
        }
        return devices;
    }

    /// <summary>
    /// On 2xx the response is returned and the caller owns its disposal, which each caller does
    /// with using. On failure the body is read for a detail message, the response is disposed, and
    /// ApiException is raised with the numeric status. The request itself is disposed when this
    /// method returns.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? jsonBody, bool sendCsrf, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, baseUrl + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        string? cookie = credentials.SessionCookie;
        // A missing cookie does not stop the request, so login and other calls without a session
        // still go out.
        if (cookie != null) request.Headers.TryAddWithoutValidation("Cookie", cookie);
        if (sendCsrf)
        {
            string csrf = credentials.CsrfToken ?? throw new ApiException(401, "Not authenticated");
            request.Headers.TryAddWithoutValidation("X-CSRF-Token", csrf);
        }
        if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        HttpResponseMessage response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string raw = await response.Content.ReadAsStringAsync(ct);
            response.Dispose();
            throw new ApiException((int)response.StatusCode, TryReadDetail(raw));
        }
        return response;
    }

    /// <summary>
    /// Returns null instead of throwing when the body is not JSON, its root is not an object, or
    /// detail is not a string. The last two cases raise InvalidOperationException inside the try.
    /// </summary>
    private static string? TryReadDetail(string raw)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            return document.RootElement.TryGetProperty("detail", out JsonElement detail) ? detail.GetString() : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return null; }
    }

    // Empty bodies (e.g. 204 No Content responses) yield an empty object,
    // since JsonDocument.Parse rejects empty input.
    private static async Task<JsonElement> ParseJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // An empty or whitespace-only body becomes "{}", so callers that read no fields still get
        // a valid element.
        string raw = await response.Content.ReadAsStringAsync(ct);
        using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        // Clone copies the root out of the document so it stays valid after the using disposes
        // that document.
        return document.RootElement.Clone();
    }

    private static string? ReadSessionCookie(HttpResponseMessage response)
    {
        // Only the first Set-Cookie value is used, and its attributes are dropped: "sid=abc;
        // Path=/; HttpOnly" becomes "sid=abc".
        if (!response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string>? cookies)) return null;
        string? cookie = cookies.FirstOrDefault();
        if (cookie == null) return null;
        int separator = cookie.IndexOf(';');
        return separator < 0 ? cookie : cookie[..separator];
    }

    /// <summary>
    /// Disposes only the shared client, since the diagnostic clients are disposed where they are
    /// created. The credential store is left untouched.
    /// </summary>
    public void Dispose() => http.Dispose();
}

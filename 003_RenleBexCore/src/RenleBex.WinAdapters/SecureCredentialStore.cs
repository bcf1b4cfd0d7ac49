/*
 * Keeps all per-user credential fields as one serialised StoredCredentials JSON document. Every
 * getter rereads and decodes the whole file, and every change goes through Update, which reads,
 * mutates and rewrites under one lock. Writes go to a temporary file that is then moved over the
 * real one. CredentialProbePlanRevisionGate stores its anti-rollback floor in the same document
 * through Update. ApiException carries an HTTP status and optional detail.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using RenleBex.Core.Diagnostics;

namespace RenleBex.WinAdapters;

// Per-user persisted sign-in and device identity. Every instance reads and
// writes the same file, so Login, Settings, Devices and the VPN engine see
// one state. Windows protects the file with DPAPI (CurrentUser); elsewhere it
// is created owner-only.
public sealed class SecureCredentialStore
{
    /// <summary>
    /// The lock is static, so all instances in one process serialise on it; it does not coordinate
    /// with other processes.
    /// </summary>
    private static readonly object FileLock = new();
    private readonly string path;

    public SecureCredentialStore()
    {
        // %LOCALAPPDATA% on Windows, $XDG_DATA_HOME (or ~/.local/share) elsewhere.
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        path = Path.Combine(root, "RenleBex", "credentials.dat");
    }

    public string? SessionCookie => Read().SessionCookie;
    public string? CsrfToken => Read().CsrfToken;
    /// <summary>
    /// Authenticated means both the cookie and the CSRF token are present and non-empty; either
    /// alone is not enough.
    /// </summary>
    public bool IsAuthenticated => Read() is { SessionCookie.Length: > 0, CsrfToken.Length: > 0 };

    public string? Email
    {
        get => Read().Email;
        set => Update(values => values.Email = value);
    }

    public string? DevicePrivateKeyBase64
    {
        get => Read().DevicePrivateKeyBase64;
        set => Update(values => values.DevicePrivateKeyBase64 = value);
    }

    public string? DevicePublicKeyBase64
    {
        get => Read().DevicePublicKeyBase64;
        set => Update(values => values.DevicePublicKeyBase64 = value);
    }

    public long? DeviceId
    {
        get => Read().DeviceId;
        set => Update(values => values.DeviceId = value);
    }

    public string? GamingSessionId
    {
        get => Read().GamingSessionId;
        set => Update(values => values.GamingSessionId = value);
    }

    /// <summary>
    /// There is no setter; the floor changes only through Update, as the revision gate does.
    /// </summary>
    public int ProbePlanRevisionFloor => Read().ProbePlanRevisionFloor;

    // Atomic read-modify-persist.
    public void Update(Action<StoredCredentials> mutate)
    {
        lock (FileLock)
        {
            // Read takes the same lock again, which is allowed because C# lock is re-entrant on
            // the same thread.
            StoredCredentials values = Read();
            mutate(values);
            Write(values);
        }
    }

    /// <summary>
    /// Only session fields are cleared; the device key, id and gaming session survive sign-out.
    /// </summary>
    public void ClearSession() => Update(values =>
    {
        values.SessionCookie = null;
        values.CsrfToken = null;
        values.Email = null;
    });

    // A revoked or stale device enrolls again as a new device, with a new key.
    public void ClearDeviceIdentity() => Update(values =>
    {
        values.DeviceId = null;
        values.GamingSessionId = null;
        values.DevicePrivateKeyBase64 = null;
        values.DevicePublicKeyBase64 = null;
    });

    /// <summary>
    /// The factory runs under the file lock, so concurrent callers in this process cannot create
    /// two different key pairs.
    /// </summary>
    public (string priv, string pub) GetOrCreateDeviceKeyPair(Func<(string priv, string pub)> create)
    {
        lock (FileLock)
        {
            StoredCredentials values = Read();
            // Both halves must be stored; if either is missing, a new pair replaces both.
            if (values is { DevicePrivateKeyBase64: { } storedPrivate, DevicePublicKeyBase64: { } storedPublic })
                return (storedPrivate, storedPublic);
            var created = create();
            values.DevicePrivateKeyBase64 = created.priv;
            values.DevicePublicKeyBase64 = created.pub;
            Write(values);
            return created;
        }
    }

    private StoredCredentials Read()
    {
        lock (FileLock)
        {
            // A missing file reads as empty values, meaning signed out with no device identity.
            if (!File.Exists(path)) return new StoredCredentials();
            byte[] data = File.ReadAllBytes(path);
            try
            {
                // On Windows the file holds a DPAPI blob; elsewhere it is plain UTF-8 JSON
                // protected only by file modes.
                if (OperatingSystem.IsWindows()) data = Unprotect(data);
                // A JSON literal null also yields empty values rather than null.
                return JsonSerializer.Deserialize<StoredCredentials>(data) ?? new StoredCredentials();
            }
            catch (Exception exception) when (exception is JsonException or CryptographicException)
            {
                // Unreadable (another user's DPAPI blob, damaged file): signed out.
                return new StoredCredentials();
            }
        }
    }

    private void Write(StoredCredentials values)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(values);
        string directory = Path.GetDirectoryName(path)!;
        // The temporary name is fixed, so concurrent writers rely on FileLock to avoid clobbering
        // each other's temporary file.
        string temporary = path + ".tmp";
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            data = Protect(data);
            File.WriteAllBytes(temporary, data);
        }
        else
        {
            // On Unix, a directory created here gets owner-only permissions (0700).
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The file is created with mode 0600 from the start, so the secrets are never briefly
            // readable by others.
            using var stream = new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            stream.Write(data);
        }
        // The move replaces the real file in one step, so a failed write leaves the previous file
        // unchanged.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// CurrentUser scope means only the same Windows user can decrypt; another user's blob throws
    /// CryptographicException, which Read treats as empty.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

/// <summary>
/// The serialised shape of the file; properties missing from the JSON stay null, or 0 for the
/// revision floor.
/// </summary>
public sealed class StoredCredentials
{
    public string? SessionCookie { get; set; }
    public string? CsrfToken { get; set; }
    public string? Email { get; set; }
    public string? DevicePrivateKeyBase64 { get; set; }
    public string? DevicePublicKeyBase64 { get; set; }
    public long? DeviceId { get; set; }
    public string? GamingSessionId { get; set; }
    public int ProbePlanRevisionFloor { get; set; }
}

// Anti-rollback floor for signed probe plans, persisted with the device identity.
public sealed class CredentialProbePlanRevisionGate(SecureCredentialStore store) : IProbePlanRevisionGate
{
    /// <summary>
    /// The minimum is at least 1, so a fresh store whose floor is still 0 demands revision 1 or
    /// higher.
    /// </summary>
    public ValueTask<int> ReadMinimumRevisionAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult(Math.Max(1, store.ProbePlanRevisionFloor));

    public ValueTask<bool> TryAcceptAsync(int revision, CancellationToken cancellationToken)
    {
        bool accepted = false;
        store.Update(values =>
        {
            // An equal revision is accepted again and a lower one is rejected. For example, with a
            // floor of 5, revision 5 is accepted, 4 is rejected, and 7 raises the floor to 7.
            if (revision < values.ProbePlanRevisionFloor) return;
            values.ProbePlanRevisionFloor = revision;
            accepted = true;
        });
        // The delegate runs synchronously inside Update, so `accepted` is already set here.
        return ValueTask.FromResult(accepted);
    }
}

/// <summary>
/// When no detail is given, the message falls back to the status code, for example "The RenleBex
/// service answered HTTP 503."
/// </summary>
public sealed class ApiException(int statusCode, string? detail)
    : Exception(detail ?? $"The RenleBex service answered HTTP {statusCode}.")
{
    public int StatusCode { get; } = statusCode;
    public string? Detail { get; } = detail;
}

/*
 * Decides whether a pipe client process may be accepted. WindowsProcessInspector opens the client
 * by PID and snapshots its creation time, sessions, user and logon SIDs, logon type, elevation and
 * image path, and keeps the process, token and image file handles open in a retained handle.
 * ClientAuthenticator compares that snapshot with a fresh creation time, the single active session
 * from WindowsActiveSessionInspector and the installed payload policy, and returns the reason of
 * the first check that fails. Only then does WindowsBinaryTrustVerifier hash the pinned image,
 * confirm its file identity held, and have WindowsAuthenticodeTrustVerifier check the signature
 * and signer pin. Whoever opened the handle disposes it: the authenticator for the PID overload,
 * the caller for the handle overload.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RenleBex.TunnelService.Security;

/// <summary>
/// The four injected services are only read, and the class keeps no per-call state in fields.
/// </summary>
public sealed class ClientAuthenticator(
    IProcessInspector processInspector,
    IActiveSessionInspector sessionInspector,
    IInstalledPayloadPolicy payloadPolicy,
    IBinaryTrustVerifier trustVerifier) : IClientAuthenticator
{
    /// <summary>
    /// Opens the client by PID itself and so owns the handle: it is disposed on rejection or
    /// exception, and on acceptance it passes into the result.
    /// </summary>
    public async ValueTask<ClientAuthenticationResult> AuthenticateAsync(
        int pipeClientProcessId,
        CancellationToken cancellationToken)
    {
        // Checked before opening, so a cancelled call never creates a handle that would then need
        // disposing.
        cancellationToken.ThrowIfCancellationRequested();
        var retained = processInspector.OpenProcess(pipeClientProcessId);
        return await AuthenticateCoreAsync(retained, pipeClientProcessId, cancellationToken, ownsHandle: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// For a handle the caller already retained. The caller keeps ownership, so a rejection leaves
    /// the handle open and an acceptance wraps it in a handle whose Dispose does nothing.
    /// </summary>
    public ValueTask<ClientAuthenticationResult> AuthenticateAsync(
        IRetainedProcessHandle retainedProcess,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(retainedProcess);
        return AuthenticateCoreAsync(
            retainedProcess,
            retainedProcess.ProcessId,
            cancellationToken,
            ownsHandle: false);
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns on the first failure with its reason, so the
    /// cheap token and session checks run before the image is hashed. handle is a nullable local
    /// that Reject and the acceptance path set to null. The finally block disposes only what is
    /// still set, and only when ownsHandle, so no path disposes twice or disposes a handle it hands
    /// out.
    /// </summary>
    private async ValueTask<ClientAuthenticationResult> AuthenticateCoreAsync(
        IRetainedProcessHandle retained,
        int pipeClientProcessId,
        CancellationToken cancellationToken,
        bool ownsHandle)
    {
        IRetainedProcessHandle? handle = retained;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With the handle-based overload, both sides come from the same handle, so this
            // compares the handle with itself.
            if (handle.ProcessId != pipeClientProcessId)
            {
                return Reject(AuthenticationFailure.WrongProcess, ref handle, ownsHandle);
            }

            // Reopens the PID and compares creation times: if the PID now names a different
            // process, the two times differ and the client counts as stale. With
            // WindowsProcessInspector, a PID that can no longer be opened throws, and the
            // exception leaves after the finally block runs.
            if (handle.CreationTimeUtc != processInspector.GetCreationTimeUtc(pipeClientProcessId))
            {
                return Reject(AuthenticationFailure.StaleProcess, ref handle, ownsHandle);
            }

            // Uses the user SID snapshotted when the handle was created, not a fresh read of the
            // token.
            if (IsServiceAccount(handle.UserSid))
            {
                return Reject(AuthenticationFailure.ServiceAccount, ref handle, ownsHandle);
            }

            // Requires a logon SID under the S-1-5-5- prefix and a console or remote desktop
            // logon. ClientLogonType.Unknown, which the parser returns when the LSA query or the
            // size check fails, is rejected here.
            if (handle.LogonSid is null ||
                !handle.LogonSid.StartsWith("S-1-5-5-", StringComparison.Ordinal) ||
                handle.LogonType is not (ClientLogonType.Interactive or ClientLogonType.RemoteInteractive))
            {
                return Reject(AuthenticationFailure.NonInteractiveLogon, ref handle, ownsHandle);
            }

            // TokenSessionId is read from the token and ProcessSessionId from
            // ProcessIdToSessionId. They must agree before the process session is compared with
            // the active one.
            if (handle.TokenSessionId != handle.ProcessSessionId)
            {
                return Reject(AuthenticationFailure.SessionMismatch, ref handle, ownsHandle);
            }

            // With WindowsActiveSessionInspector, the snapshot is inactive when no console or RDP
            // session is active or when more than one is, so the client is rejected in both cases.
            var activeSession = sessionInspector.GetActiveSession();
            if (!activeSession.IsActive || activeSession.SessionId != handle.ProcessSessionId)
            {
                return Reject(AuthenticationFailure.InactiveSession, ref handle, ownsHandle);
            }

            // The SID strings are compared ordinally. An inactive snapshot never gets this far
            // because of the check above.
            if (!StringComparer.Ordinal.Equals(activeSession.UserSid, handle.UserSid))
            {
                return Reject(AuthenticationFailure.ActiveUserMismatch, ref handle, ownsHandle);
            }

            if (handle.IsElevated)
            {
                return Reject(AuthenticationFailure.ElevatedClient, ref handle, ownsHandle);
            }

            // The comparison ignores case. The image path is the final path of the pinned image
            // file, with any \\?\ prefix removed.
            if (!StringComparer.OrdinalIgnoreCase.Equals(
                    handle.CanonicalImagePath,
                    payloadPolicy.CanonicalExecutablePath))
            {
                return Reject(AuthenticationFailure.WrongInstalledPath, ref handle, ownsHandle);
            }

            // Computed once, at handle creation, by InstalledPathSecurity from the canonical path.
            if (!handle.HasSecureParentDirectories)
            {
                return Reject(AuthenticationFailure.InsecureInstalledPath, ref handle, ownsHandle);
            }

            // Receives the retained handle rather than a path, so the verifier can hash the file
            // that was pinned when the handle was created.
            var trust = await trustVerifier.VerifyAsync(
                handle,
                payloadPolicy.ExpectedSha256,
                payloadPolicy.SignerPolicy,
                cancellationToken).ConfigureAwait(false);
            // Identity is checked before hash and signer, so a file that was swapped or changed
            // reports ImageIdentityMismatch even if its hash also differs.
            if (!trust.IdentityTrusted)
            {
                return Reject(AuthenticationFailure.ImageIdentityMismatch, ref handle, ownsHandle);
            }

            if (!trust.HashTrusted)
            {
                return Reject(AuthenticationFailure.UntrustedHash, ref handle, ownsHandle);
            }

            if (!trust.SignerTrusted)
            {
                return Reject(AuthenticationFailure.UntrustedSigner, ref handle, ownsHandle);
            }

            // An owned handle is handed over as it is. A borrowed one is wrapped, so disposing the
            // result leaves the caller's handle open.
            var accepted = ownsHandle
                ? handle
                : new NonOwningProcessHandle(handle);
            var result = ClientAuthenticationResult.Accepted(accepted);
            // Clearing the local stops the finally block from disposing the handle that the result
            // now holds.
            handle = null;
            return result;
        }
        finally
        {
            if (ownsHandle)
            {
                handle?.Dispose();
            }
        }
    }

    /// <summary>
    /// Matches three fixed SIDs exactly plus any SID with the S-1-5-80- prefix. For example,
    /// S-1-5-80-1-2 matches and S-1-5-8 does not.
    /// </summary>
    private static bool IsServiceAccount(string sid) =>
        sid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20" ||
        sid.StartsWith("S-1-5-80-", StringComparison.Ordinal);

    /// <summary>
    /// Disposes only when AuthenticateCoreAsync owns the handle, and always nulls the ref so the
    /// finally block has nothing left to dispose.
    /// </summary>
    private static ClientAuthenticationResult Reject(
        AuthenticationFailure failure,
        ref IRetainedProcessHandle? handle,
        bool dispose)
    {
        if (dispose)
        {
            handle?.Dispose();
        }

        handle = null;
        return ClientAuthenticationResult.Rejected(failure);
    }

    /// <summary>
    /// Forwards every property to the caller's handle; only Dispose differs.
    /// </summary>
    private sealed class NonOwningProcessHandle(IRetainedProcessHandle inner) : IRetainedProcessHandle
    {
        public int ProcessId => inner.ProcessId;
        public DateTimeOffset CreationTimeUtc => inner.CreationTimeUtc;
        public int ProcessSessionId => inner.ProcessSessionId;
        public int TokenSessionId => inner.TokenSessionId;
        public string UserSid => inner.UserSid;
        public string? LogonSid => inner.LogonSid;
        public ClientLogonType LogonType => inner.LogonType;
        public bool IsElevated => inner.IsElevated;
        public string CanonicalImagePath => inner.CanonicalImagePath;
        public bool HasSecureParentDirectories => inner.HasSecureParentDirectories;
        public void Dispose()
        {
            // Caller owns the underlying retained handle.
        }
    }
}

/// <summary>
/// As a record struct it compares all four fields, so two snapshots are equal only if volume, file
/// id, length and last write time all match.
/// </summary>
public readonly record struct FileIdentity(
    uint VolumeSerialNumber,
    ulong FileId,
    long Length,
    long LastWriteFileTimeUtc);

/// <summary>
/// Builds retained handles from a PID; the access mask asks only for limited query and synchronize
/// rights.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessInspector : IProcessInspector
{
    public IRetainedProcessHandle OpenProcess(int processId)
    {
        EnsureWindows();
        // PID 0 and negative PIDs are refused before any native call.
        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }

        const uint access =
            0x00001000 | // PROCESS_QUERY_LIMITED_INFORMATION
            0x00100000; // SYNCHRONIZE
        // false means child processes cannot inherit the handle.
        var process = Native.OpenProcess(access, false, processId);
        if (process.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not retain client process.");
        }

        // Create takes ownership of the process handle only on success. On failure it disposes its
        // own token and file handles but not the process handle, which is disposed here.
        try
        {
            return WindowsRetainedProcessHandle.Create(processId, process);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a complete new retained handle, token and image file included, just to read the
    /// creation time; the using disposes it before returning.
    /// </summary>
    public DateTimeOffset GetCreationTimeUtc(int processId)
    {
        using var handle = OpenProcess(processId);
        return handle.CreationTimeUtc;
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows process inspection is Windows-only.");
        }
    }

    /// <summary>
    /// Holds the process, token and image file handles open for its whole lifetime, plus a snapshot
    /// of everything read from them at creation. The properties never change after construction.
    /// </summary>
    private sealed class WindowsRetainedProcessHandle :
        IRetainedProcessHandle,
        IWindowsRetainedProcessHandle
    {
        private readonly SafeProcessHandle process;
        private readonly SafeAccessTokenHandle token;

        /// <summary>
        /// Exposed through IWindowsRetainedProcessHandle, so the trust verifier can hash and
        /// signature-check the exact file opened here.
        /// </summary>
        public SafeFileHandle ImageFileHandle { get; }
        public FileIdentity ImageIdentity { get; }
        public int ProcessId { get; }
        public DateTimeOffset CreationTimeUtc { get; }
        public int ProcessSessionId { get; }
        public int TokenSessionId { get; }
        public string UserSid { get; }
        public string? LogonSid { get; }
        public ClientLogonType LogonType { get; }
        public bool IsElevated { get; }
        public string CanonicalImagePath { get; }
        public bool HasSecureParentDirectories { get; }

        private WindowsRetainedProcessHandle(
            int pid,
            SafeProcessHandle process,
            SafeAccessTokenHandle token,
            SafeFileHandle imageFile,
            DateTimeOffset created,
            int processSession,
            int tokenSession,
            string userSid,
            string? logonSid,
            ClientLogonType logonType,
            bool elevated,
            string imagePath,
            FileIdentity identity,
            bool secureParents)
        {
            ProcessId = pid;
            this.process = process;
            this.token = token;
            ImageFileHandle = imageFile;
            CreationTimeUtc = created;
            ProcessSessionId = processSession;
            TokenSessionId = tokenSession;
            UserSid = userSid;
            LogonSid = logonSid;
            LogonType = logonType;
            IsElevated = elevated;
            CanonicalImagePath = imagePath;
            ImageIdentity = identity;
            HasSecureParentDirectories = secureParents;
        }

        /// <summary>
        /// Reads in this order: creation time, session, image name, then the token and its fields,
        /// then the image file opened by that name with its final path, identity and directory
        /// check. Any native failure throws through Native.ThrowLast, and the catch disposes the
        /// token and file acquired so far.
        /// </summary>
        public static WindowsRetainedProcessHandle Create(int pid, SafeProcessHandle process)
        {
            SafeAccessTokenHandle? token = null;
            SafeFileHandle? imageFile = null;
            try
            {
                if (!Native.GetProcessTimes(process, out var created, out _, out _, out _))
                {
                    Native.ThrowLast("Could not snapshot process creation time.");
                }

                // Looks the session up by PID, not by handle, so it relies on the authenticator's
                // creation-time check to notice a reused PID.
                if (!Native.ProcessIdToSessionId(unchecked((uint)pid), out var processSession))
                {
                    Native.ThrowLast("Could not query process session.");
                }

                // size is in and out: the capacity on entry, the characters written on return.
                uint size = 32768;
                var imagePathBuilder = new StringBuilder(unchecked((int)size));
                if (!Native.QueryFullProcessImageName(process, 0, imagePathBuilder, ref size))
                {
                    Native.ThrowLast("Could not query process image.");
                }

                if (!Native.OpenProcessToken(process, 0x0008 /* TOKEN_QUERY */, out token))
                {
                    Native.ThrowLast("Could not retain process token.");
                }

                var userSid = ReadUserSid(token);
                var logonSid = ReadLogonSid(token);
                // TokenSessionId and TokenElevation both start with a 32-bit value, so one reader
                // serves both; any nonzero elevation value counts as elevated.
                var tokenSession = ReadInt32(token, 12 /* TokenSessionId */);
                var elevated = ReadInt32(token, 20 /* TokenElevation */) != 0;
                var logonType = ReadLogonType(token);
                // Opening with all share modes does not block the running image. Keeping this
                // handle open pins the file object whose identity and content are checked later.
                imageFile = Native.CreateFile(
                    imagePathBuilder.ToString(),
                    0x80000000 | 0x00000080, // GENERIC_READ | FILE_READ_ATTRIBUTES
                    0x00000007, // FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE
                    0,
                    3, // OPEN_EXISTING
                    0x08000000, // FILE_FLAG_SEQUENTIAL_SCAN
                    0);
                if (imageFile.IsInvalid)
                {
                    Native.ThrowLast("Could not pin process image file.");
                }

                // Takes the path from the open handle rather than the queried name. A leading \\?\
                // is stripped, so \\?\C:\App\a.exe becomes C:\App\a.exe.
                var finalPath = Native.GetFinalPath(imageFile);
                var canonicalPath = finalPath.StartsWith(@"\\?\", StringComparison.Ordinal)
                    ? finalPath[4..]
                    : finalPath;
                var identity = Native.GetIdentity(imageFile);
                var secureParents = InstalledPathSecurity.IsSecureProgramFilesPath(canonicalPath);
                return new WindowsRetainedProcessHandle(
                    pid,
                    process,
                    token,
                    imageFile,
                    Native.ToDateTimeOffset(created),
                    checked((int)processSession),
                    tokenSession,
                    userSid,
                    logonSid,
                    logonType,
                    elevated,
                    canonicalPath,
                    identity,
                    secureParents);
            }
            catch
            {
                imageFile?.Dispose();
                token?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Closes the image file first and the process handle last; the process handle is the one
        /// passed to Create.
        /// </summary>
        public void Dispose()
        {
            ImageFileHandle.Dispose();
            token.Dispose();
            process.Dispose();
        }

        /// <summary>
        /// TOKEN_USER starts with a SID_AND_ATTRIBUTES whose first field is the SID pointer, so one
        /// pointer read at offset zero yields the user SID.
        /// </summary>
        private static string ReadUserSid(SafeAccessTokenHandle token)
        {
            using var info = Native.TokenInfo(token, 1 /* TokenUser */);
            var userPointer = Marshal.ReadIntPtr(info.DangerousGetHandle());
            return new SecurityIdentifier(userPointer).Value;
        }

        // Walk the token groups for the SE_GROUP_LOGON_ID entry.
        private static string? ReadLogonSid(SafeAccessTokenHandle token)
        {
            using var info = Native.TokenInfo(token, 2 /* TokenGroups */);
            var data = info.DangerousGetHandle();
            var count = Marshal.ReadInt32(data);
            // TOKEN_GROUPS holds a 32-bit count, then SID_AND_ATTRIBUTES entries aligned to
            // pointer size. On 64-bit the array starts at offset 8 and each entry is 16 bytes (an
            // 8-byte pointer, 4 bytes of attributes, 4 of padding), so entry 2 sits at data+40. On
            // 32-bit the offsets are 4 and 8.
            var groupOffset = IntPtr.Size == 8 ? 8 : 4;
            var entrySize = IntPtr.Size + 4 + (IntPtr.Size == 8 ? 4 : 0);
            for (var index = 0; index < count; index++)
            {
                var entry = data + groupOffset + index * entrySize;
                var sid = Marshal.ReadIntPtr(entry);
                var attributes = unchecked((uint)Marshal.ReadInt32(entry + IntPtr.Size));
                // Both high bits must be set. The first group that has them gives the logon SID;
                // no match returns null, which the authenticator rejects.
                if ((attributes & 0xC0000000) == 0xC0000000) // SE_GROUP_LOGON_ID
                {
                    return new SecurityIdentifier(sid).Value;
                }
            }

            return null;
        }

        private static int ReadInt32(SafeAccessTokenHandle token, int informationClass)
        {
            using var info = Native.TokenInfo(token, informationClass);
            return Marshal.ReadInt32(info.DangerousGetHandle());
        }

        /// <summary>
        /// Maps the token to its logon session through the AuthenticationId LUID. Any LSA failure
        /// or empty buffer yields Unknown rather than an exception.
        /// </summary>
        private static ClientLogonType ReadLogonType(SafeAccessTokenHandle token)
        {
            using var statistics = Native.TokenInfo(token, 10 /* TokenStatistics */);
            var authenticationId = Marshal.PtrToStructure<Native.TokenStatisticsData>(statistics.DangerousGetHandle()).AuthenticationId;
            var status = Native.LsaGetLogonSessionData(ref authenticationId, out var logonData);
            if (status != 0 || logonData == IntPtr.Zero)
            {
                return ClientLogonType.Unknown;
            }

            try
            {
                return WindowsLogonSessionDataParser.Parse(logonData);
            }
            finally
            {
                // The LSA buffer is freed whether parsing returns or throws; the status of the
                // free call is ignored.
                _ = Native.LsaFreeReturnBuffer(logonData);
            }
        }
    }
}

/// <summary>
/// Parses a SECURITY_LOGON_SESSION_DATA buffer of the kind LsaGetLogonSessionData returns.
/// </summary>
public static class WindowsLogonSessionDataParser
{
    public static ClientLogonType Parse(IntPtr data)
    {
        if (data == IntPtr.Zero)
        {
            return ClientLogonType.Unknown;
        }

        // The first field is the size the system reports for the structure. It must reach up to
        // and including LogonType, that is LogonType's offset plus 4 bytes, before the full
        // structure is marshalled; otherwise the result is Unknown.
        var size = Marshal.ReadInt32(data);
        var requiredBytes =
            checked((uint)(Marshal.OffsetOf<Native.SecurityLogonSessionData>(
                nameof(Native.SecurityLogonSessionData.LogonType)).ToInt64() + sizeof(int)));
        if (unchecked((uint)size) < requiredBytes)
        {
            return ClientLogonType.Unknown;
        }

        var session = Marshal.PtrToStructure<Native.SecurityLogonSessionData>(data);
        // Any logon type not listed maps to Unknown.
        return session.LogonType switch
        {
            2 => ClientLogonType.Interactive, // Interactive
            10 => ClientLogonType.RemoteInteractive, // RemoteInteractive
            5 => ClientLogonType.Service, // Service
            4 => ClientLogonType.Batch, // Batch
            3 => ClientLogonType.Network, // Network
            _ => ClientLogonType.Unknown
        };
    }
}

/// <summary>
/// Finds the single active console or remote desktop session and its user SID.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsActiveSessionInspector : IActiveSessionInspector
{
    public ActiveSessionSnapshot GetActiveSession()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("WTS session inspection is Windows-only.");
        }

        // Enumerates the sessions on the local server. A failed call or an empty buffer yields an
        // inactive snapshot with session -1.
        if (!Native.WTSEnumerateSessions(
                IntPtr.Zero,
                0,
                1,
                out var sessionBuffer,
                out var count) || sessionBuffer == IntPtr.Zero)
        {
            return new ActiveSessionSnapshot(false, -1, string.Empty);
        }

        try
        {
            ActiveSessionSnapshot? active = null;
            var size = Marshal.SizeOf<Native.WtsSessionInfo>();
            // Only active sessions that Native.IsConsoleOrRdpSession accepts count. For example,
            // with session 1 active on the console and session 2 disconnected, only session 1
            // counts and its user becomes the snapshot.
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<Native.WtsSessionInfo>(sessionBuffer + index * size);
                if (session.State != 0 /* WTSActive */ || !Native.IsConsoleOrRdpSession(session.SessionId))
                {
                    continue;
                }

                // If the user token of a qualifying session cannot be read, the whole result is
                // inactive; the session is not simply skipped.
                if (!Native.WTSQueryUserToken(session.SessionId, out var userToken))
                {
                    return new ActiveSessionSnapshot(false, -1, string.Empty);
                }

                using (userToken)
                using (var tokenInfo = Native.TokenInfo(userToken, 1 /* TokenUser */))
                {
                    var pointer = Marshal.ReadIntPtr(tokenInfo.DangerousGetHandle());
                    var sid = new SecurityIdentifier(pointer).Value;
                    var snapshot = new ActiveSessionSnapshot(true, checked((int)session.SessionId), sid);
                    // A second qualifying session makes the result inactive even though its SID
                    // was already read. The token, the token buffer and the session buffer are
                    // still released by the using blocks and the finally.
                    if (active is not null)
                    {
                        // Two simultaneous login sessions: there is no single active-user decision.
                        return new ActiveSessionSnapshot(false, -1, string.Empty);
                    }

                    active = snapshot;
                }
            }

            // No qualifying session also gives the inactive snapshot.
            return active ?? new ActiveSessionSnapshot(false, -1, string.Empty);
        }
        finally
        {
            // Frees the enumeration buffer on every path once it was obtained, including the early
            // returns inside the loop.
            Native.WTSFreeMemory(sessionBuffer);
        }
    }
}

/// <summary>
/// Offers two entry points, one taking a path and one taking a retained handle.
/// </summary>
public sealed class WindowsBinaryTrustVerifier : IBinaryTrustVerifier
{
    /// <summary>
    /// Hashes the file opened by path and checks its signer on the same open stream. The third
    /// result is always true here, because there is no earlier snapshot to compare identity
    /// against.
    /// </summary>
    public async ValueTask<BinaryTrustResult> VerifyAsync(
        string canonicalPath,
        string expectedSha256,
        string signerPolicy,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            canonicalPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // Convert.ToHexString gives upper-case hex, and FixedEquals upper-cases the expected value
        // too.
        var actual = Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
#pragma warning disable CA1416 // The immediate platform condition guards OS-specific Authenticode P/Invoke.
        var signerOk = IsQaHashOnly(signerPolicy) ||
            (OperatingSystem.IsWindows() &&
                WindowsAuthenticodeTrustVerifier.Verify(
                    stream.SafeFileHandle,
                    canonicalPath,
                    signerPolicy));
#pragma warning restore CA1416
        return new BinaryTrustResult(
            FixedEquals(actual, expectedSha256),
            signerOk,
            true);
    }

    public async ValueTask<BinaryTrustResult> VerifyAsync(
        IRetainedProcessHandle retained,
        string expectedSha256,
        string signerPolicy,
        CancellationToken cancellationToken)
    {
        // Any other IRetainedProcessHandle implementation gets an all-false result, since it has
        // no pinned file handle to read.
        if (retained is not IWindowsRetainedProcessHandle windows)
        {
            return new BinaryTrustResult(false, false, false);
        }

        // Reads identity three times: from the pinned handle before hashing, from the same handle
        // after hashing, and from a fresh open of the canonical path. All three must equal the
        // snapshot taken at creation, which catches a file changed during hashing and a path that
        // now leads to a different file.
        var before = Native.GetIdentity(windows.ImageFileHandle);
        // Hashing through a duplicate lets the FileStream own and close its handle while the
        // pinned handle stays open.
        using var duplicate = Native.Duplicate(windows.ImageFileHandle);
        await using var stream = new FileStream(duplicate, FileAccess.Read, 4096, isAsync: false);
        // The duplicate shares the image handle's file position, which an earlier check left at its end.
        stream.Position = 0;
        var actual = Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        // Opened by path with all share modes; if the open fails, the result is all false.
        using var current = Native.CreateFile(
            retained.CanonicalImagePath,
            0x80000000 | 0x00000080, // GENERIC_READ | FILE_READ_ATTRIBUTES
            0x00000007, // FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE
            0,
            3, // OPEN_EXISTING
            0,
            0);
        if (current.IsInvalid)
        {
            return new BinaryTrustResult(false, false, false);
        }

        var afterPath = Native.GetIdentity(current);
        var afterHandle = Native.GetIdentity(windows.ImageFileHandle);
        // identityOk also gates the signer verdict below, so a signer match never counts for a
        // file whose identity moved.
        var identityOk = before == windows.ImageIdentity && afterHandle == before && afterPath == before;
#pragma warning disable CA1416
        // The Authenticode check runs on the pinned handle, so it reads the same file that was
        // hashed.
        var signerOk = IsQaHashOnly(signerPolicy) ||
            WindowsAuthenticodeTrustVerifier.Verify(
                windows.ImageFileHandle,
                retained.CanonicalImagePath,
                signerPolicy);
#pragma warning restore CA1416
        return new BinaryTrustResult(FixedEquals(actual, expectedSha256), identityOk && signerOk, identityOk);
    }

    /// <summary>
    /// Strips spaces and upper-cases both sides, then compares the bytes in fixed time. For
    /// example, "ab cd" and "ABCD" both become ABCD and match. A null on either side gives false.
    /// </summary>
    private static bool FixedEquals(string? left, string? right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        var normalizedLeft = Encoding.ASCII.GetBytes(left.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        var normalizedRight = Encoding.ASCII.GetBytes(right.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        return normalizedLeft.Length == normalizedRight.Length &&
            CryptographicOperations.FixedTimeEquals(normalizedLeft, normalizedRight);
    }

    private static bool IsQaHashOnly(string policy) =>
        string.Equals(policy, "qa-unsigned-hash-and-acl-only", StringComparison.Ordinal);
}

/// <summary>
/// Checks an open file's Authenticode signature and pins the leaf certificate of its first signer.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsAuthenticodeTrustVerifier
{
    /// <summary>
    /// The action GUID passed to WinVerifyTrust for both the verify call and the close call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Mirrors WINTRUST_DATA field for field in sequential layout. It is passed by reference to
    /// native code, so the field order must match the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallback;
        public IntPtr SipClient;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;

        /// <summary>
        /// Size comes from the managed layout and tells the native side which fields are present.
        /// </summary>
        public static WinTrustData Create(IntPtr fileInfo) => new()
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = 2, // WTD_UI_NONE
            RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
            UnionChoice = 1, // WTD_CHOICE_FILE
            FileInfo = fileInfo,
            StateAction = 1, // WTD_STATEACTION_VERIFY
            ProviderFlags = 0x00000080 | // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
        };
    }

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO. Path and File both refer to the file under check; KnownSubject
    /// stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Declares only the leading fields of the native provider certificate and signer structures.
    /// They are read only through pointers, so the remaining native fields need no mapping.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderCert
    {
        public uint Size;
        public IntPtr Cert;
    }

    /// <summary>
    /// CertChain points to an array whose first element is the leaf certificate entry read below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderSigner
    {
        public uint Size;
        public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;
        public uint CertChainCount;
        public IntPtr CertChain;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signer,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    /// <summary>
    /// WinVerifyTrust (Authenticode, whole-chain revocation from cache) on the open file, then the first
    /// signer's leaf against <paramref name="signerPolicy"/>; an RFC 3161 counter-signature is required.
    /// The verification state is always closed.
    /// </summary>
    public static bool Verify(Microsoft.Win32.SafeHandles.SafeFileHandle file, string path, string signerPolicy)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (string.IsNullOrWhiteSpace(signerPolicy))
        {
            return false;
        }

        // added records whether DangerousAddRef succeeded, so the finally releases only a
        // reference that was taken. That reference keeps the raw handle valid while native code
        // uses it.
        var added = false;
        var pathPointer = Marshal.StringToHGlobalUni(path);
        var fileInfoPointer = IntPtr.Zero;
        var data = default(WinTrustData);
        try
        {
            file.DangerousAddRef(ref added);
            var fileInfo = new WinTrustFileInfo
            {
                Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                Path = pathPointer,
                File = file.DangerousGetHandle(),
            };
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            data = WinTrustData.Create(fileInfoPointer);
            // Any nonzero status rejects the file. State data the call may have opened is still
            // closed in the finally.
            if (WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) != 0)
            {
                return false;
            }

            var provider = WTHelperProvDataFromStateData(data.StateData);
            // Signer index 0 is the primary signer. Index 0 with counterSigner set to true must
            // also exist, and that is the counter-signature the summary requires.
            var signerPointer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signerPointer == IntPtr.Zero ||
                WTHelperGetProvSignerFromChain(provider, 0, true, 0) == IntPtr.Zero)
            {
                return false;
            }

            var signer = Marshal.PtrToStructure<CryptProviderSigner>(signerPointer);
            // An empty chain leaves no leaf certificate to pin.
            if (signer.CertChainCount < 1 || signer.CertChain == IntPtr.Zero)
            {
                return false;
            }

            var leaf = Marshal.PtrToStructure<CryptProviderCert>(signer.CertChain);
            if (leaf.Cert == IntPtr.Zero)
            {
                return false;
            }

            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(leaf.Cert);
            return PinMatches(certificate, signerPolicy);
        }
        finally
        {
            // The close action releases the state data opened by the verify call, and runs only if
            // that call produced state data.
            if (data.StateData != IntPtr.Zero)
            {
                data.StateAction = 2; // WTD_STATEACTION_CLOSE
                _ = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            // pathPointer is allocated before the try, so it is freed on every path.
            Marshal.FreeHGlobal(pathPointer);
            if (added)
            {
                file.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Compares the certificate with the policy: <c>thumbprint:&lt;SHA1 hex&gt;</c> (also used when
    /// no kind is given) or <c>spki-sha256:&lt;SHA-256 hex&gt;</c>, ignoring case and spaces.
    /// </summary>
    private static bool PinMatches(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        string policy)
    {
        // Splits at the first colon. spki-sha256:AB CD gives kind spki-sha256 and expected AB CD,
        // while a policy with no colon is compared whole against the SHA-1 thumbprint. An unknown
        // kind leaves actual null, so the match fails.
        var colon = policy.IndexOf(':');
        var kind = colon < 0 ? "thumbprint" : policy[..colon];
        var expected = colon < 0 ? policy : policy[(colon + 1)..];
        var actual = kind.Equals("thumbprint", StringComparison.OrdinalIgnoreCase)
            ? certificate.Thumbprint
            : kind.Equals("spki-sha256", StringComparison.OrdinalIgnoreCase)
                ? System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    certificate.PublicKey.ExportSubjectPublicKeyInfo()))
                : null;
        return FixedEquals(actual, expected);
    }

    /// <summary>
    /// Uses the same normalization as the binary verifier's comparer: spaces removed, upper-cased,
    /// then a fixed-time byte comparison.
    /// </summary>
    private static bool FixedEquals(string? left, string? right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        var normalizedLeft = System.Text.Encoding.ASCII.GetBytes(left.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        var normalizedRight = System.Text.Encoding.ASCII.GetBytes(right.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        return normalizedLeft.Length == normalizedRight.Length &&
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(normalizedLeft, normalizedRight);
    }

}

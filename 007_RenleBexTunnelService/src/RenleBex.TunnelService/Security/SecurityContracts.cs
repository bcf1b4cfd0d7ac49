using Microsoft.Win32.SafeHandles;

namespace RenleBex.TunnelService.Security;

/// <summary>The installed app binary that may talk to the service, and how it must be signed.</summary>
public interface IInstalledPayloadPolicy
{
    string CanonicalExecutablePath { get; }
    string ExpectedSha256 { get; }
    string SignerPolicy { get; }
}

public interface IProcessInspector
{
    IRetainedProcessHandle OpenProcess(int processId);
    DateTimeOffset GetCreationTimeUtc(int processId);
}

public interface IActiveSessionInspector
{
    ActiveSessionSnapshot GetActiveSession();
}

/// <summary>A client process held open, with the identity read from it once.</summary>
public interface IRetainedProcessHandle : IDisposable
{
    int ProcessId { get; }
    DateTimeOffset CreationTimeUtc { get; }
    int ProcessSessionId { get; }
    int TokenSessionId { get; }
    string UserSid { get; }
    string? LogonSid { get; }
    ClientLogonType LogonType { get; }
    bool IsElevated { get; }
    string CanonicalImagePath { get; }
    bool HasSecureParentDirectories { get; }
}

/// <summary>The pinned image file of a retained Windows process.</summary>
public interface IWindowsRetainedProcessHandle
{
    SafeFileHandle ImageFileHandle { get; }
    FileIdentity ImageIdentity { get; }
}

public enum ClientLogonType
{
    Unknown,
    Interactive,
    RemoteInteractive,
    Service,
    Batch,
    Network
}

public enum AuthenticationFailure
{
    None,
    WrongProcess,
    StaleProcess,
    ServiceAccount,
    NonInteractiveLogon,
    SessionMismatch,
    InactiveSession,
    ActiveUserMismatch,
    ElevatedClient,
    WrongInstalledPath,
    InsecureInstalledPath,
    ImageIdentityMismatch,
    UntrustedHash,
    UntrustedSigner
}

/*
 * Declares the seams used to trust a privileged server. Verifying a server process returns a lease
 * that is held while the process and its policy manifest must stay open. Implementations draw on
 * the retained server process, the service registration, path checks, the signed policy manifest,
 * and artifact and file trust checks. WindowsFileTrustPrimitives implements the file-level hash
 * and signer checks.
 */
namespace RenleBex.Privileged.Client;

public interface IServerTrustVerifier
{
    ValueTask<IVerifiedServerLease> VerifyAsync(uint serverProcessId, CancellationToken cancellationToken);
    /// <summary>
    /// The default overload takes the process id from the pipe connection, so an implementer only
    /// needs the process-id overload.
    /// </summary>
    ValueTask<IVerifiedServerLease> VerifyAsync(IPipeConnection connection, CancellationToken cancellationToken) => VerifyAsync(connection.GetServerProcessId(), cancellationToken);
}

// Held while the verified server process and its policy manifest must stay open.
public interface IVerifiedServerLease : IDisposable { }

public interface IServerProcessSource
{
    IRetainedServerProcess Retain(uint processId);
    string GetCreationIdentity(uint processId);
}

public interface IRetainedServerProcess : IDisposable
{
    uint ProcessId { get; }
    string CreationIdentity { get; }
    string ImagePath { get; }
}

public interface IServiceRegistrationSource
{
    ServiceRegistration Read(string serviceName);
}

public interface IPrivilegedPathVerifier
{
    /// <summary>
    /// The result is a single bool, so callers get no reason when a path is refused.
    /// </summary>
    bool IsSecureNoReparsePath(string path);
}

public interface ISignedPolicyManifestSource
{
    ValueTask<IRetainedPolicyManifest> LoadAsync(CancellationToken cancellationToken);
}

public interface IRetainedPolicyManifest : IDisposable
{
    ServiceTrustPolicy Policy { get; }
}

public interface IArtifactTrustVerifier
{
    ValueTask<ArtifactTrustResult> VerifyAsync(IRetainedServerProcess process, string sha256, string signerThumbprint, CancellationToken cancellationToken);
}

public interface IFileTrustPrimitives
{
    /// <summary>
    /// This takes both the path and an open stream, so the hash and signature can be checked
    /// against the same opened file.
    /// </summary>
    ValueTask<ArtifactTrustResult> VerifyAsync(string path, Stream stream, string sha256, string signerThumbprint, CancellationToken cancellationToken);
    ValueTask<string> GetTrustedSignerThumbprintAsync(string path, Stream stream, CancellationToken cancellationToken);
}

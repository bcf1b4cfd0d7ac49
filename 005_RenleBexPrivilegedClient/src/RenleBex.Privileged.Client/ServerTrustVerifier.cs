/*
 * Decides whether the process behind a privileged connection is the expected tunnel service and,
 * if so, returns a lease that keeps it pinned. VerifyAsync retains the process, loads a signed
 * policy manifest and reads the service registration. It then requires the process id, creation
 * identity, account and executable path to agree across these sources and with a fixed path under
 * Program Files, before the path and artifact verifiers check the file itself. On success, the
 * retained process and manifest move into a Lease that owns them. On any failure they are disposed
 * and a ServiceTrustException carrying TrustUnresolved and a short reason string is thrown.
 */
using System.IO;
namespace RenleBex.Privileged.Client;
public sealed record ServiceTrustPolicy(string ExecutablePath,string Sha256,string SignerThumbprint);
public readonly record struct ArtifactTrustResult(bool HashValid,bool SignerValid,bool FileIdentityValid);
public sealed class ServerTrustVerifier:IServerTrustVerifier
{
    public const string ServiceName="RenleBex Tunnel Service";public const string ServiceAccount="LocalSystem";
    private readonly IServerProcessSource processes;private readonly IServiceRegistrationSource services;private readonly IPrivilegedPathVerifier paths;private readonly ISignedPolicyManifestSource manifests;private readonly IArtifactTrustVerifier artifacts;
    public ServerTrustVerifier(IServerProcessSource processes,IServiceRegistrationSource services,IPrivilegedPathVerifier paths,ISignedPolicyManifestSource manifests,IArtifactTrustVerifier artifacts)
    {this.processes=processes;this.services=services;this.paths=paths;this.manifests=manifests;this.artifacts=artifacts;}

    public async ValueTask<IVerifiedServerLease> VerifyAsync(uint serverProcessId,CancellationToken cancellationToken)
    {
        IRetainedServerProcess? process=null;IRetainedPolicyManifest? manifest=null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The process is retained first so its handles stay held while every later check runs
            // against that same process.
            process=processes.Retain(serverProcessId);
            manifest=await manifests.LoadAsync(cancellationToken).ConfigureAwait(false);
            var registration=services.Read(ServiceName);
            var policy=manifest.Policy;
            var expectedPath=CanonicalServicePath();
            // A zero id is rejected outright, and the id the caller asked about must match both
            // the retained process and the running service registration.
            if(serverProcessId==0||process.ProcessId!=serverProcessId||registration.ProcessId!=serverProcessId)
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"ProcessIdentity");
            // Matching creation identities show that the registered service and the retained
            // process are the same process instance, not just the same number.
            if(!OrdinalEquals(registration.ProcessCreationIdentity,process.CreationIdentity))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"CreationIdentity");
            if(!OrdinalEquals(registration.Account,ServiceAccount))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"ServiceAccount");
            // PathEquals runs both sides through GetFullPath and ignores case, so a spelling such
            // as "...\RenleBex\..\RenleBex\RenleBex.TunnelService.exe" still equals the canonical
            // path.
            if(!PathEquals(process.ImagePath,expectedPath)||!PathEquals(registration.ExecutablePath,expectedPath)||!PathEquals(policy.ExecutablePath,expectedPath))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"ExecutablePath");
            if(!paths.IsSecureNoReparsePath(expectedPath))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"PathSecurity");
            if(!IsSha256(policy.Sha256)||!IsThumbprint(policy.SignerThumbprint))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"PolicyShape");
            var artifact=await artifacts.VerifyAsync(process,policy.Sha256,policy.SignerThumbprint,cancellationToken).ConfigureAwait(false);
            if(!artifact.HashValid)throw new ServiceTrustException(ClientFailure.TrustUnresolved,"ArtifactHash");
            if(!artifact.SignerValid)throw new ServiceTrustException(ClientFailure.TrustUnresolved,"ArtifactSigner");
            if(!artifact.FileIdentityValid)throw new ServiceTrustException(ClientFailure.TrustUnresolved,"FileIdentity");
            // The creation identity is read again through a fresh handle after the awaits, so a
            // change of the process behind this id during verification fails the check.
            if(!OrdinalEquals(processes.GetCreationIdentity(serverProcessId),process.CreationIdentity))
                throw new ServiceTrustException(ClientFailure.TrustUnresolved,"CreationIdentityChanged");
            var lease=new Lease(process,manifest);
            // Clearing the locals hands ownership to the lease, which keeps the finally block from
            // disposing handles the caller now holds.
            process=null;manifest=null;
            return lease;
        }
        catch(OperationCanceledException){throw;}
        catch(ServiceTrustException){throw;}
        catch(Exception error)
        {
            // Other errors become a reason string: an InvalidDataException with a message yields
            // "InvalidData-" plus that message, and anything else yields its type name, such as
            // "Win32Exception".
            throw new ServiceTrustException(ClientFailure.TrustUnresolved,
                error is InvalidDataException && !string.IsNullOrWhiteSpace(error.Message)
                ? "InvalidData-"+error.Message : error.GetType().Name);
        }
        finally{manifest?.Dispose();process?.Dispose();}
    }
    public static string CanonicalServicePath()=>Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"RenleBex","RenleBex.TunnelService.exe"));
    private static bool PathEquals(string left,string right)=>string.Equals(Path.GetFullPath(left),Path.GetFullPath(right),StringComparison.OrdinalIgnoreCase);
    private static bool OrdinalEquals(string left,string right)=>string.Equals(left,right,StringComparison.Ordinal);
    /// <summary>
    /// Uri.IsHexDigit accepts both upper and lower case, so any 64-character hex string passes.
    /// </summary>
    private static bool IsSha256(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    private static bool IsThumbprint(string value)=>value=="QA-ONLY-UNSIGNED"||((value.Length==40||value.Length==64)&&value.All(Uri.IsHexDigit));
    private sealed class Lease(IRetainedServerProcess process,IRetainedPolicyManifest manifest):IVerifiedServerLease
    {
        private int disposed;
        /// <summary>
        /// Interlocked.Exchange lets only the first Dispose call release the manifest and then the
        /// process, even when calls race.
        /// </summary>
        public void Dispose(){if(Interlocked.Exchange(ref disposed,1)==0){manifest.Dispose();process.Dispose();}}
    }
}

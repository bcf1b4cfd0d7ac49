/*
 * Declares contracts for checking a binary's hash and signer and for authenticating a pipe client
 * by process id, along with their result types. The overloads that take a retained process handle
 * call the path-based or process-id-based method by default. An accepted
 * ClientAuthenticationResult holds the retained handle and releases it when disposed.
 */
namespace RenleBex.TunnelService.Security;
public interface IBinaryTrustVerifier{
ValueTask<BinaryTrustResult>VerifyAsync(string canonicalPath,string expectedSha256,string signerPolicy,CancellationToken cancellationToken);
ValueTask<BinaryTrustResult>VerifyAsync(IRetainedProcessHandle retainedProcess,string expectedSha256,string signerPolicy,CancellationToken cancellationToken)=>VerifyAsync(retainedProcess.CanonicalImagePath,expectedSha256,signerPolicy,cancellationToken);}
public interface IClientAuthenticator{
ValueTask<ClientAuthenticationResult>AuthenticateAsync(int pipeClientProcessId,CancellationToken cancellationToken);
ValueTask<ClientAuthenticationResult>AuthenticateAsync(IRetainedProcessHandle retainedProcess,CancellationToken cancellationToken)=>AuthenticateAsync(retainedProcess.ProcessId,cancellationToken);}
public readonly record struct ActiveSessionSnapshot(bool IsActive,int SessionId,string? UserSid);
/// <summary>
/// IdentityTrusted defaults to true, so a result built from only the hash and signer flags reports
/// the identity as trusted.
/// </summary>
public readonly record struct BinaryTrustResult(bool HashTrusted,bool SignerTrusted,bool IdentityTrusted=true);
public sealed class ClientAuthenticationResult:IDisposable{private ClientAuthenticationResult(bool authenticated,AuthenticationFailure failure,IRetainedProcessHandle? processHandle){IsAuthenticated=authenticated;Failure=failure;ProcessHandle=processHandle;}
public bool IsAuthenticated{get;}
public AuthenticationFailure Failure{get;}
public IRetainedProcessHandle? ProcessHandle{get;private set;}
public static ClientAuthenticationResult Accepted(IRetainedProcessHandle handle)=>new(true,AuthenticationFailure.None,handle);
/// <summary>
/// A rejected result carries no handle, so disposing it does nothing.
/// </summary>
public static ClientAuthenticationResult Rejected(AuthenticationFailure failure)=>new(false,failure,null);
/// <summary>
/// Setting ProcessHandle to null after disposing it means later Dispose calls do nothing, and
/// callers then see no handle.
/// </summary>
public void Dispose(){ProcessHandle?.Dispose();ProcessHandle=null;}}

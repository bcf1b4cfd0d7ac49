using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RenleBex.Privileged.Protocol;
using Microsoft.Win32.SafeHandles;

namespace RenleBex.Privileged.Client;

public sealed partial class PrivilegedServiceClient
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);

    private static byte[] EncodeRequest(PrivilegedRequest request) => ProtocolCodec.SerializeRequest(request);

    // Cancels the pipe's pending overlapped I/O before the handle is closed on failure.
    private static void CancelPipeSynchronously(IPipeConnection? connection)
    {
        if (OperatingSystem.IsWindows() && connection?.Stream is FileStream { SafeFileHandle: { IsInvalid: false, IsClosed: false } handle }) CancelIoEx(handle, IntPtr.Zero);
    }
}

public static class PrivilegedResponseCodec
{
    // Decodes a response and checks it answers this request.
    public static PrivilegedResponse Decode(byte[] bytes, PrivilegedRequest request)
    {
        PrivilegedResponse response = ProtocolCodec.DeserializeResponse(bytes);
        if (response.Version != request.Version || response.RequestId != request.RequestId || response.Operation != request.Operation)
            throw new ProtocolException("Response does not correlate with its request.");
        return response;
    }
}

public static class ClientCleanupClassifier
{
    // Names a failed call's failure. Once trust is verified the request may have reached the service, so a transport failure counts as Read.
    public static ClientFailure Classify(bool callerCanceled, bool trustVerified, Exception exception) => exception switch
    {
        PrivilegedClientException known => known.Failure,
        TimeoutException or Win32Exception when Enum.IsDefined(typeof(ClientFailure), exception.Message) => Enum.Parse<ClientFailure>(exception.Message),
        Win32Exception { Message: "PipeServerIdentityUnavailable" } => ClientFailure.TrustUnresolved,
        OperationCanceledException => callerCanceled ? ClientFailure.Canceled : ClientFailure.OperationTimeout,
        ProtocolException => ClientFailure.Protocol,
        _ => trustVerified ? ClientFailure.Read : ClientFailure.Connect,
    };
}

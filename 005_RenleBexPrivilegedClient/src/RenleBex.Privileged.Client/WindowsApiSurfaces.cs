/*
 * Provides the Windows implementations behind the client's named-pipe and process interfaces.
 * WindowsNativeNamedPipeApi wraps three kernel32 calls and reads the last Win32 error right after
 * each one. WindowsNamedPipeConnector waits for a pipe, opens it with one fixed access mask, and
 * wraps the handle in an asynchronous FileStream whose connection can report the pipe server's
 * process id. WindowsServerProcessSource opens a process by id and reads its image path and
 * creation time. It keeps both the process handle and a read handle on the image file, so the
 * trust verifier compares policy against a pinned process and file.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
namespace RenleBex.Privileged.Client;
public sealed class WindowsNativeNamedPipeApi:INativeNamedPipeApi
{
    [DllImport("kernel32.dll",EntryPoint="WaitNamedPipeW",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern bool WaitNamedPipeW(string name,uint timeoutMilliseconds);
    [DllImport("kernel32.dll",EntryPoint="CreateFileW",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name,uint desiredAccess,uint shareMode,IntPtr securityAttributes,uint creationDisposition,uint flags,IntPtr template);
    [DllImport("kernel32.dll",EntryPoint="GetNamedPipeServerProcessId",SetLastError=true)]
    private static extern bool GetNamedPipeServerProcessIdNative(Microsoft.Win32.SafeHandles.SafeFileHandle pipe,out uint serverProcessId);
    /// <summary>
    /// The last error is read at once, before another call can overwrite it; 0 is reported on
    /// success.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]public bool WaitNamedPipe(string name,uint timeoutMilliseconds,out int error)
    {bool result=WaitNamedPipeW(name,timeoutMilliseconds);error=result?0:Marshal.GetLastWin32Error();return result;}
    /// <summary>
    /// The handle is opened with share mode 0, no security attributes and no template, and an error
    /// is read only when the handle is invalid.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]public Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name,uint desiredAccess,uint flags,out int error)
    {var result=CreateFileW(name,desiredAccess,0,IntPtr.Zero,3,flags,IntPtr.Zero);error=result.IsInvalid?Marshal.GetLastWin32Error():0;return result;}
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]public bool GetServerProcessId(Microsoft.Win32.SafeHandles.SafeFileHandle pipe,out uint serverProcessId,out int error)
    {bool result=GetNamedPipeServerProcessIdNative(pipe,out serverProcessId);error=result?0:Marshal.GetLastWin32Error();return result;}
}
public sealed class WindowsNamedPipeConnector:IPipeTransport
{
    /// <summary>
    /// Open refuses any access value other than ClientDesiredAccess.
    /// </summary>
    public const uint ClientDesiredAccess=0x10019B;public const uint AsynchronousFlag=0x40000000;
    private readonly INativeNamedPipeApi native;
    public WindowsNamedPipeConnector():this(new WindowsNativeNamedPipeApi()){}
    /// <summary>
    /// The parameterised constructor lets a substitute native API stand in for kernel32, for
    /// example in tests.
    /// </summary>
    public WindowsNamedPipeConnector(INativeNamedPipeApi native){this.native=native??throw new ArgumentNullException(nameof(native));}
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]public async ValueTask WaitAsync(string pipeName,TimeSpan timeout,CancellationToken cancellationToken)
    {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();cancellationToken.ThrowIfCancellationRequested();
     // The timeout is rounded up and clamped to the range 1 to uint.MaxValue-1, so 0.2 ms becomes
     // 1, zero or negative becomes 1, and a huge span becomes 4294967294. This keeps 0 and
     // uint.MaxValue, which WaitNamedPipe treats as special waits, from being passed.
     uint milliseconds=checked((uint)Math.Clamp(Math.Ceiling(timeout.TotalMilliseconds),1,uint.MaxValue-1));
     // The blocking wait runs on the thread pool, and the token is only observed before that work
     // starts, so an in-progress wait runs until its own timeout.
     var result=await Task.Run(() => {int error;return (native.WaitNamedPipe(pipeName,milliseconds,out error),error);},cancellationToken).ConfigureAwait(false);
     // Any failed wait surfaces as a Win32Exception with the native error code and the
     // ConnectTimeout name as its message.
     if(!result.Item1)throw new Win32Exception(result.Item2,ClientFailure.ConnectTimeout.ToString());}
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]public IPipeConnection Open(string pipeName,uint desiredAccess)
    {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();if(desiredAccess!=ClientDesiredAccess)throw new ArgumentOutOfRangeException(nameof(desiredAccess));
     // An invalid handle is disposed before throwing, so no handle leaks on a failed open.
     int error;var handle=native.CreateFile(pipeName,desiredAccess,AsynchronousFlag,out error);if(handle.IsInvalid){handle.Dispose();throw new Win32Exception(error,"PipeOpenFailed");}
     // If building the connection throws, the handle is released here, because nothing else owns
     // it yet.
     try{return new Connection(handle,native);}catch{handle.Dispose();throw;}}
    private sealed class Connection:IPipeConnection
    {
        private readonly INativeNamedPipeApi native;
        /// <summary>
        /// A buffer size of 1 turns off FileStream buffering, and isAsync true matches the
        /// asynchronous flag the handle was opened with.
        /// </summary>
        public Connection(Microsoft.Win32.SafeHandles.SafeFileHandle handle,INativeNamedPipeApi native){this.native=native;Stream=new FileStream(handle,FileAccess.ReadWrite,1,true);}
        public Stream Stream{get;}
        /// <summary>
        /// A reported id of 0 counts as failure too, in which case the error code may be 0.
        /// </summary>
        public uint GetServerProcessId(){uint pid;int error;if(!native.GetServerProcessId(((FileStream)Stream).SafeFileHandle,out pid,out error)||pid==0)throw new Win32Exception(error,"PipeServerIdentityUnavailable");return pid;}
        public void Dispose()=>Stream.Dispose();
    }
}
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServerProcessSource:IServerProcessSource
{
    [DllImport("kernel32.dll",EntryPoint="OpenProcess",SetLastError=true)]
    private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access,bool inherit,uint pid);
    [DllImport("kernel32.dll",EntryPoint="QueryFullProcessImageNameW",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(Microsoft.Win32.SafeHandles.SafeProcessHandle process,uint flags,System.Text.StringBuilder path,ref uint size);
    [DllImport("kernel32.dll",EntryPoint="GetProcessTimes",SetLastError=true)]
    private static extern bool GetProcessTimes(Microsoft.Win32.SafeHandles.SafeProcessHandle process,out FILETIME creation,out FILETIME exit,out FILETIME kernel,out FILETIME user);
    public IRetainedServerProcess Retain(uint processId)
    {Ensure();const uint limitedInformation=0x1000;
     var process=OpenProcess(limitedInformation,false,processId);
     if(process.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());
     try
     {
         var path=QueryPath(process);
         var creation=Creation(process);
         // While this handle is open, the sharing mode refuses other opens for writing but still
         // allows readers and deletion.
         var image=File.OpenHandle(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete,FileOptions.SequentialScan,0);
         // If the path, time or file steps throw, the process handle is disposed before the
         // exception propagates.
         return new Retained(processId,creation,Path.GetFullPath(path),process,image);
     }catch{process.Dispose();throw;}
    }
    public string GetCreationIdentity(uint processId)
    {
        // Each call opens and releases a fresh process and image handle, returning a current
        // reading rather than a cached one.
        using var retained=Retain(processId);return retained.CreationIdentity;
    }
    private static string QueryPath(Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    {uint size=32768;var builder=new System.Text.StringBuilder((int)size);
     if(!QueryFullProcessImageNameW(handle,0,builder,ref size))throw new Win32Exception(Marshal.GetLastWin32Error());return builder.ToString();}
    private static string Creation(Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    {if(!GetProcessTimes(handle,out var creation,out _,out _,out _))throw new Win32Exception(Marshal.GetLastWin32Error());
     // The two halves form one 64-bit value printed as 16 uppercase hex digits, so high 0x01DA0000
     // and low 0x12345678 give "01DA000012345678". The cast through uint stops a negative int from
     // sign-extending.
     ulong value=((ulong)(uint)creation.dwHighDateTime<<32)|unchecked((uint)creation.dwLowDateTime);return value.ToString("X16");}
    private static void Ensure(){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();}
    internal sealed class Retained(uint pid,string creation,string path,
        Microsoft.Win32.SafeHandles.SafeProcessHandle process,
        Microsoft.Win32.SafeHandles.SafeFileHandle image):IRetainedServerProcess
    {
        public uint ProcessId=>pid;public string CreationIdentity=>creation;public string ImagePath=>path;
        internal Microsoft.Win32.SafeHandles.SafeFileHandle ImageHandle=>image;
        /// <summary>
        /// The image file handle is released first and the process handle last.
        /// </summary>
        public void Dispose(){image.Dispose();process.Dispose();}
    }
}

/*
 * Signals a failed tunnel install, optionally wrapping the underlying exception and carrying a
 * nullable error code.
 */
namespace RenleBex.WinAdapters;

public sealed class TunnelInstallException : Exception
{
    public TunnelInstallException(string message, Exception? inner = null, string? errorCode = null)
        : base(message, inner)
        => ErrorCode = errorCode;

    public string? ErrorCode { get; }
}

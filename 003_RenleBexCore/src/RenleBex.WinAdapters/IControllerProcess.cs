/*
 * Abstracts a running controller process; the stderr members default to a completed task and empty
 * text, so implementations need not capture stderr.
 */
namespace RenleBex.WinAdapters;

internal interface IControllerProcess : IDisposable
{
    int ExitCode { get; }
    void Kill(bool entireProcessTree);
    Task WaitForExitAsync();
    Task DrainStandardErrorAsync() => Task.CompletedTask;
    string StandardError => string.Empty;
}

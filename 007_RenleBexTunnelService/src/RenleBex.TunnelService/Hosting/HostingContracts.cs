namespace RenleBex.TunnelService.Hosting;

/// <summary>Decides, before any listener opens, whether the installed payload may be served.</summary>
public interface IServiceStartupGate
{
    /// <summary>
    /// A blocked result carries a StartupBlockReason; Clean lets startup continue.
    /// </summary>
    ValueTask<StartupGateResult> CheckAsync(CancellationToken cancellationToken);
}

/// <summary>The local IPC listener: runs until the token stops it.</summary>
public interface ILocalPipeServer
{
    Task RunAsync(CancellationToken cancellationToken);
}

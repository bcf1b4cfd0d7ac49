using RenleBex.TunnelService.Security;

namespace RenleBex.TunnelService.Hosting;

public sealed class InstallerManifestStartupGate : IServiceStartupGate, IInstalledPayloadPolicy, IDisposable
{
    private readonly string manifestPath;
    private readonly string manifestSignerThumbprint;
    private readonly object sync = new();
    private InstalledPayloadPolicy? policy;

    public InstallerManifestStartupGate(string manifestPath, string manifestSignerThumbprint)
    {
        this.manifestPath = manifestPath;
        this.manifestSignerThumbprint = manifestSignerThumbprint;
    }

    public string CanonicalExecutablePath => Current.CanonicalExecutablePath;
    public string ExpectedSha256 => Current.ExpectedSha256;
    public string SignerPolicy => Current.SignerPolicy;
    private InstalledPayloadPolicy Current => policy ?? throw new InvalidOperationException("Installer policy was accessed before the startup gate completed.");

    public void Dispose()
    {
        lock (sync)
        {
            policy?.Dispose();
            policy = null;
        }
    }
}

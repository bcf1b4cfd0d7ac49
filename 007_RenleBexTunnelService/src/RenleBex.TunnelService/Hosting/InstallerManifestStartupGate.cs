/*
 * Gates service startup on a signed installer manifest, then serves the loaded payload policy
 * values to callers. CheckAsync builds an InstalledPayloadPolicy from the manifest path and signer
 * thumbprint under a lock. It caches the policy so later checks reuse it, and turns the caught
 * load failures into a blocked result. The three policy properties read the cached instance and
 * throw until a check has succeeded, so CheckAsync must run first. Dispose releases the policy
 * under the same lock and clears it, after which the properties throw again.
 */
using System.ComponentModel;
using System.Text.Json;
using RenleBex.TunnelService.Bootstrap;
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
    /// <summary>Loads and verifies the installer manifest once; the service refuses to run without it.</summary>
    public ValueTask<StartupGateResult> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Off Windows no policy is loaded, and startup is reported as unavailable rather than
        // invalid.
        if (!OperatingSystem.IsWindows())
        {
            return ValueTask.FromResult(StartupGateResult.Blocked(StartupBlockReason.InstallerPolicyUnavailable));
        }

        lock (sync)
        {
            try
            {
                // A policy is only constructed while the field is null; a constructor that throws
                // leaves it null, so the next check tries again.
                policy ??= new InstalledPayloadPolicy(manifestPath, manifestSignerThumbprint);
                return ValueTask.FromResult(StartupGateResult.Clean());
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing manifest file or folder counts as unavailable. These two exceptions
                // derive from IOException, so this catch must stay ahead of the broader one below,
                // which reports the manifest as invalid.
                return ValueTask.FromResult(StartupGateResult.Blocked(StartupBlockReason.InstallerPolicyUnavailable));
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException
                or UnauthorizedAccessException or Win32Exception)
            {
                return ValueTask.FromResult(StartupGateResult.Blocked(StartupBlockReason.InstallerPolicyInvalid));
            }
        }
    }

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

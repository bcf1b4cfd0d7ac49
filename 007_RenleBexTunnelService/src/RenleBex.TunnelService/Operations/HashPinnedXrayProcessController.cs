/*
 * Launches one Xray sidecar process from a fixed install path and tracks it with a receipt.
 * StartAsync checks the enabled flag, both binaries' paths and SHA-256 hashes, writes a uniquely
 * named config to disk, starts the process, and returns a receipt with its id, config hash and
 * start time. ObserveAsync and StopAsync take that receipt back and re-adopt the process by id,
 * executable path and start time before they check or stop it. StopAsync always removes the
 * receipt's config file, and a failed start also removes the config it wrote.
 */
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Operations;

/// <summary>Opaque receipt for one owned Xray/WFP REALITY runtime.</summary>
public sealed record RealityNativeReceipt(
    int ProcessId,
    string ConfigPath,
    string ConfigSha256,
    string WfpLeaseId,
    string[]? ExpectedDns = null,
    ulong? AdapterLuid = null,
    RealityEndpointRouteReceipt? EndpointRoute = null,
    DateTime? ProcessStartTimeUtc = null);

/// <summary>Starts the fixed native Xray sidecar only after its configuration has been persisted.</summary>
public sealed class HashPinnedXrayProcessController : IRealityXrayController
{
    /// <summary>
    /// Holds the enabled flag, the expected binary paths and the expected lowercase hex hashes that
    /// every start is checked against.
    /// </summary>
    private readonly RealityNativeCapability capability;
    private readonly IXrayProcessRunner runner;
    private readonly string root;

    public HashPinnedXrayProcessController(RealityNativeCapability capability, IXrayProcessRunner runner, string installationRoot)
    {
        // Normalises the root once, so the fixed paths built from it compare directly with the
        // full-path form of the capability paths.
        this.capability = capability; this.runner = runner; root = Path.GetFullPath(installationRoot);
    }

    public async Task<RealityNativeReceipt> StartAsync(
        RealityEndpointProfile profile,
        CancellationToken token)
    {
        if (!capability.ReleaseEnabled) throw new InvalidOperationException("REALITY native capability is disabled.");
        // Both the fixed path and the hash must match before anything runs; a moved or relocated
        // binary fails here even if its bytes are identical.
        string executable = Path.Combine(root, "Engine", "Xray", "x64", "xray.exe");
        if (!string.Equals(Path.GetFullPath(capability.XrayPath), executable, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Xray path is not fixed.");
        // Hashes the whole file as uppercase hex, lowercases it and compares ordinally, so
        // capability.XraySha256 must be stored in lowercase hex to match.
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(executable))).ToLowerInvariant(), capability.XraySha256, StringComparison.Ordinal))
            throw new System.Security.Cryptography.CryptographicException("Xray artifact hash mismatch.");
        string wintun = Path.Combine(root, "Engine", "Xray", "x64", "wintun.dll");
        if (!string.Equals(Path.GetFullPath(capability.WintunPath), wintun, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Wintun path is not fixed.");
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(wintun))).ToLowerInvariant(), capability.WintunSha256, StringComparison.Ordinal))
            throw new System.Security.Cryptography.CryptographicException("Wintun artifact hash mismatch.");

        string runtime = Path.Combine(root, "Runtime", "Reality");
        Directory.CreateDirectory(runtime);
        // Existing components are validated before the directory is secured and before any config
        // is written into it.
        RenleBex.TunnelService.Coordination.RuntimeStateFileSecurity.ValidateExistingComponents(runtime);
        RenleBex.TunnelService.Coordination.RuntimeStateFileSecurity.EnsureSecureDirectory(runtime);
        // A new GUID per start keeps config files apart, and FileMode.CreateNew throws rather than
        // overwrite an existing file.
        string configPath = Path.Combine(runtime, $"xray-{Guid.NewGuid():N}.json");
        byte[] configBytes = System.Text.Encoding.UTF8.GetBytes(XrayRealityConfiguration.CreateWindows(profile));
        await using (var stream = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            // Runs while the file is open and still empty, so its security is applied before any
            // config bytes reach it.
            RenleBex.TunnelService.Coordination.RuntimeStateFileSecurity.EnsureSecureFile(configPath);
            await stream.WriteAsync(configBytes, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
            // Pushes the bytes past OS buffers to storage, so the config is persisted before the
            // process that reads it is started.
            stream.Flush(flushToDisk: true);
        }

        int? processId = null;
        try
        {
            processId = await runner.StartAsync(executable, ["run", "-config", configPath], configPath, token)
                .ConfigureAwait(false);
            // A non-positive id, or one not confirmed running as this executable, throws into the
            // catch below, which stops that id and deletes the config.
            if (processId <= 0 || !await runner.IsRunningAsync(processId.Value, executable, token).ConfigureAwait(false))
                throw new InvalidOperationException("Xray process was not confirmed.");
            DateTime startTimeUtc = await runner.GetOwnedStartTimeUtcAsync(processId.Value, executable, token)
                .ConfigureAwait(false);

            // The config hash comes from the same bytes written to disk, so it matches the file
            // that Xray was started with.
            return new RealityNativeReceipt(
                processId.Value,
                configPath,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(configBytes)).ToLowerInvariant(),
                "wfp-lease-pending",
                ProcessStartTimeUtc: startTimeUtc);
        }
        catch (Exception startError)
        {
            // Cleanup uses CancellationToken.None, so cancelling the start cannot cancel stopping
            // the process it launched.
            try
            {
                if (processId is not null) await runner.StopAsync(processId.Value, executable, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception stopError)
            {
                // If stopping also fails, both errors go out together; the finally still deletes
                // the config first.
                throw new AggregateException("Xray start failed and its stop failed.", startError, stopError);
            }
            finally { TryDelete(configPath); }
            // Otherwise the original start error is rethrown unchanged after the process is
            // stopped and the config is deleted.
            throw;
        }
    }

    public async Task<bool> ObserveAsync(
        RealityNativeReceipt receipt,
        CancellationToken token)
    {
        // Receipts without a start time skip adoption and go straight to the running check.
        if (receipt.ProcessStartTimeUtc is { } startTime)
        {
            try
            {
                await runner.AdoptAsync(
                    receipt.ProcessId,
                    capability.XrayPath,
                    startTime,
                    token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // Any of these three adoption failures is reported as not observed rather than
                // thrown.
                return false;
            }
        }

        return await runner.IsRunningAsync(receipt.ProcessId, capability.XrayPath, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Adoption failures are ignored here, so the stop is still attempted by process id.
    /// </summary>
    public async Task StopAsync(
        RealityNativeReceipt receipt,
        CancellationToken token)
    {
        try
        {
            if (receipt.ProcessStartTimeUtc is { } startTime)
            {
                try
                {
                    await runner.AdoptAsync(
                        receipt.ProcessId,
                        capability.XrayPath,
                        startTime,
                        token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                }
            }

            await runner.StopAsync(receipt.ProcessId, capability.XrayPath, token)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs even if the stop throws, so the receipt's config file is removed in every case.
            TryDelete(receipt.ConfigPath);
        }
    }

    private static void TryDelete(string path)
    {
        // Best effort: a missing file or any delete error is ignored, so cleanup never replaces
        // the error that caused it.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}

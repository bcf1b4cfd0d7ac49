/*
 * Drives the shipped AmneziaWG executable and checks that it is the expected binary. The
 * controller writes the tunnel configuration into a protected file next to the runtime-state file,
 * runs the engine with /installtunnelservice, and polls the service-control authority until the
 * tunnel service is running. It reads handshake times by sending a UAPI get request over the
 * engine's named pipe and parsing the reply. ExpectedEngineArtifactVerifier compares the engine
 * file's SHA-256 with a configured hex value and matches a service's executable path against the
 * engine path.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Security;
using Microsoft.Extensions.Configuration;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// Runs the AmneziaWG engine the installer ships: <c>amneziawg.exe /installtunnelservice RenleBex.conf</c>
/// creates <c>AmneziaWGTunnel$RenleBex</c>, which the service-control authority then sees running; the
/// handshake is read over the engine's UAPI pipe.
/// </summary>
public sealed class AmneziaWgControllerAdapter : ITunnelEngineController
{
    private const string UapiPipe = @"ProtectedPrefix\Administrators\AmneziaWG\" + PrivilegedTunnelOperations.AdapterName;
    private readonly IServiceControlAuthority services;
    private readonly string configurationPath;

    public AmneziaWgControllerAdapter(IServiceControlAuthority services, IRuntimeStatePathPolicy paths)
    {
        this.services = services;
        var directory = Path.GetDirectoryName(Path.GetFullPath(paths.StateFilePath))
            ?? throw new ArgumentException("Runtime state path has no directory.", nameof(paths));
        // The configuration file sits in the same protected directory as the runtime-state file
        // and is named after the adapter.
        configurationPath = Path.Combine(directory, PrivilegedTunnelOperations.AdapterName + ".conf");
    }

    public async Task InstallTunnelServiceAsync(string enginePath, string configuration, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The AmneziaWG engine requires Windows.");
        var directory = Path.GetDirectoryName(configurationPath)!;
        RuntimeStateFileSecurity.ValidateExistingComponents(directory);
        RuntimeStateFileSecurity.EnsureSecureDirectory(directory);
        // FileMode.Create truncates any existing file. The ACL is applied right after opening,
        // before the configuration text is written.
        await using (var stream = new FileStream(configurationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            RuntimeStateFileSecurity.EnsureSecureFile(configurationPath);
            await stream.WriteAsync(Encoding.UTF8.GetBytes(configuration), cancellationToken).ConfigureAwait(false);
            // Forces the bytes to disk before the engine process is started to read them.
            stream.Flush(true);
        }

        // ArgumentList passes each path as a single argument, so spaces in a path need no quoting.
        var start = new ProcessStartInfo(enginePath) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("/installtunnelservice");
        start.ArgumentList.Add(configurationPath);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The AmneziaWG engine did not start.");
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // The exit code is the only check on the engine process itself; success still requires the
        // service to reach Running.
        if (process.ExitCode != 0) throw new InvalidOperationException("The AmneziaWG engine refused the tunnel configuration.");

        // Waits up to 15 seconds of wall-clock time, probing every 200 ms. An absent service (null
        // snapshot) keeps the loop waiting just like any other non-Running state.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(15);
        while ((await services.InspectExactAsync(PrivilegedTunnelOperations.ServiceName, cancellationToken).ConfigureAwait(false))?.State
            is not ServiceRunState.Running)
        {
            if (DateTimeOffset.UtcNow >= deadline) throw new InvalidOperationException("The AmneziaWG tunnel service did not start.");
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<long?> ReadLastHandshakeAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", UapiPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(2000, cancellationToken).ConfigureAwait(false);
            // A UAPI get request ends with an empty line, and the reply is read up to its own
            // empty line.
            await pipe.WriteAsync("get=1\n\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
            return ParseLastHandshake(new StreamReader(pipe, Encoding.UTF8), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // An unreachable pipe, a 2-second connect timeout or an access denial reports no
            // handshake instead of failing.
            return null;
        }
    }

    public Task RemoveConfigurationAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(configurationPath))
        {
            // Rejects a link anywhere on the path before deleting.
            RuntimeStateFileSecurity.ValidateExistingComponents(configurationPath);
            File.Delete(configurationPath);
        }
        return Task.CompletedTask;
    }

    /// <summary>Reads a UAPI <c>get</c> reply up to its blank line: the newest peer handshake, or null on errno.</summary>
    internal static long? ParseLastHandshake(TextReader reader, CancellationToken cancellationToken)
    {
        long? newest = null;
        // Reading stops at the first empty line or at the end of the stream.
        while (reader.ReadLine() is { Length: > 0 } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var separator = line.IndexOf('=');
            // Lines with no "=", or that start with one, are skipped.
            if (separator < 1) continue;
            var key = line[..separator];
            var value = line[(separator + 1)..];
            // A non-zero errno discards any handshake already found.
            if (key == "errno" && value != "0") return null;
            // NumberStyles.None accepts only digits, so signs and spaces fail, and zero is
            // ignored. For example, two peers reporting 100 and 250 give 250.
            if (key == "last_handshake_time_sec" && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
                newest = Math.Max(newest ?? 0, seconds);
        }
        return newest;
    }
}

/// <summary>
/// Pins the installed engine by SHA-256 (<c>RenleBex:AmneziaWgSha256</c>) at <c>RenleBex:AmneziaWgPath</c>
/// (default <c>%ProgramFiles%\RenleBex\Engine\AmneziaWG\amneziawg.exe</c>); unset or different fails closed.
/// </summary>
public sealed class ExpectedEngineArtifactVerifier : IEngineArtifactVerifier
{
    private readonly string? expectedSha256;

    public ExpectedEngineArtifactVerifier(IConfiguration configuration)
    {
        // The configured path, or the default under Program Files, is normalized to a full path
        // once; IsExpectedService compares against this value.
        EnginePath = Path.GetFullPath(configuration["RenleBex:AmneziaWgPath"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenleBex", "Engine", "AmneziaWG", "amneziawg.exe"));
        expectedSha256 = configuration["RenleBex:AmneziaWgSha256"];
    }

    public string EnginePath { get; }

    public async Task<bool> VerifyEngineAsync(CancellationToken cancellationToken)
    {
        // Fails closed unless the expected value is exactly 64 hex characters and the engine file
        // exists.
        if (expectedSha256 is not { Length: 64 } expected || !expected.All(Uri.IsHexDigit) || !File.Exists(EnginePath)) return false;
        // On Windows the engine path must also pass InstalledPathSecurity before the file is
        // hashed.
        if (OperatingSystem.IsWindows() && !InstalledPathSecurity.IsSecureProgramFilesPath(EnginePath)) return false;
        await using var stream = new FileStream(EnginePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Compares the two 32-byte digests in fixed time; the configured hex may be upper or lower
        // case.
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected));
    }

    /// <summary>
    /// Full-path equality, ignoring case.
    /// </summary>
    public bool IsExpectedService(ServiceSnapshot service) =>
        string.Equals(Path.GetFullPath(service.ExecutablePath), EnginePath, StringComparison.OrdinalIgnoreCase);
}

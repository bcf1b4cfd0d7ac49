/*
 * Acts as a bindable update view model. CheckAsync fetches and validates the manifest and keeps it
 * in `available` only when its normalised version is newer than the running one.
 * InstallAvailableAsync then downloads the installer to a temporary file while counting and
 * hashing the bytes, checks the signer, asks the repository to disconnect, and starts the
 * installer. Both methods share the busy flag and status text, and every change goes through
 * SetBusy. UpdatePolicyException messages reach the user, while any other failure gets a generic
 * status.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using RenleBex.Core;
using RenleBex.Privileged.Client;
using RenleBex.WinAdapters;

namespace RenleBex.App.Updates;

// Checks the backend's Windows update manifest (GET {base}/api/updates/windows/latest, base = the
// backend base URL setting RENLEBEX_API_BASE_URL, as for every backend call), downloads the installer,
// verifies its size, SHA-256 and Authenticode signer, disconnects the VPN and starts the installer.
public sealed class WindowsUpdateManager : INotifyPropertyChanged
{
    private readonly IVpnRepository repository;
    private readonly Version currentVersion;
    private readonly string baseUrl;
    /// <summary>
    /// The ten-minute timeout covers the full installer download as well as the manifest request.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private WindowsUpdateManifest? available;
    private bool busy;
    private string status = "Check for a newer RenleBex.";

    public WindowsUpdateManager(IVpnRepository repository, string? baseUrl = null, Version? currentVersion = null)
    {
        this.repository = repository;
        this.baseUrl = RenleBexApiClient.ResolveBaseUrl(baseUrl);
        // Falls back to the entry assembly's version, or 0.0 if there is none. It is normalised so
        // it compares cleanly with manifest versions.
        this.currentVersion = Normalize(currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
    }

    public event EventHandler? InstallerStarted;
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool HasUpdate => available is not null;
    public string Status => status;
    public string? ReleaseNotes => available?.Notes;
    public string ActionLabel => available is { } update ? $"Install {update.Version}" : "Check for updates";
    public bool CanAct => !busy;

    public async Task CheckAsync()
    {
        // A second call while a check or install is running is ignored; CanAct exposes the same
        // flag to the UI.
        if (busy) return;
        SetBusy(true, "Checking for updates…");
        try
        {
            WindowsUpdateManifest? manifest = await FetchManifestAsync();
            available = manifest is not null && Normalize(manifest.Version) > currentVersion ? manifest : null;
            status = available is { } update
                ? $"{(update.Mandatory ? "Required update" : "Update")} {update.Version} is available."
                : $"RenleBex {currentVersion.ToString(3)} is up to date.";
        }
        catch (UpdatePolicyException error)
        {
            available = null;
            status = $"Update rejected: {error.Message}";
        }
        catch (Exception)
        {
            // A network or HTTP failure leaves `available` as it was, so an update found by an
            // earlier check is still offered.
            status = "Could not check for updates. Try again later.";
        }
        finally
        {
            SetBusy(false, status);
        }
    }

    public async Task InstallAvailableAsync()
    {
        // Installing needs a manifest from an earlier successful CheckAsync; without one, or while
        // busy, the call does nothing.
        if (busy || available is not { } manifest) return;
        SetBusy(true, $"Downloading {manifest.Version}…");
        // The file name is fixed per version under %TEMP%\RenleBex, and the download overwrites
        // any leftover file of that name.
        string path = Path.Combine(Path.GetTempPath(), "RenleBex", $"RenleBexSetup-{manifest.Version}.exe");
        try
        {
            await DownloadVerifiedAsync(manifest, path);
            // The signer is checked on the same file whose size and SHA-256 were just verified,
            // before the VPN is touched.
            await VerifySignerAsync(path, manifest);
            await repository.DisconnectAsync();
            // The installer starts only once the repository reports Disconnected; otherwise the
            // attempt is rejected and the file deleted.
            if (repository.Current.ConnectionState != ConnectionState.Disconnected)
                throw new UpdatePolicyException("the VPN could not be disconnected.");
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            status = $"Installing {manifest.Version}…";
            InstallerStarted?.Invoke(this, EventArgs.Empty);
        }
        catch (UpdatePolicyException error)
        {
            // On any failure the downloaded file is removed, so no partly verified installer stays
            // in the temp folder.
            TryDelete(path);
            status = $"Update rejected: {error.Message}";
        }
        catch (Exception)
        {
            TryDelete(path);
            status = "Could not install the update. Try again.";
        }
        finally
        {
            SetBusy(false, status);
        }
    }

    private async Task<WindowsUpdateManifest?> FetchManifestAsync()
    {
        using var response = await http.GetAsync($"{baseUrl}/api/updates/windows/latest");
        // A 404 means no release is published, which counts as "up to date" rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var wire = await response.Content.ReadFromJsonAsync<WindowsUpdateWire>()
            ?? throw new UpdatePolicyException("the update manifest is empty.");
        if (!Version.TryParse(wire.Version, out var version))
            throw new UpdatePolicyException("the update manifest has no valid version.");
        if (!Uri.TryCreate(wire.Url, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
            throw new UpdatePolicyException("the update manifest has no valid installer address.");
        // A SHA-256 digest is 32 bytes, so exactly 64 hex digits are required, in either letter
        // case.
        if (wire.Sha256 is not { Length: 64 } || !wire.Sha256.All(Uri.IsHexDigit))
            throw new UpdatePolicyException("the update manifest has no valid SHA-256.");
        if (wire.Size <= 0 || string.IsNullOrWhiteSpace(wire.SignerThumbprint))
            throw new UpdatePolicyException("the update manifest has no installer size or signer.");
        // An unparsable ReleasedAt leaves the default value rather than failing; a time without an
        // offset is read as UTC.
        DateTimeOffset.TryParse(wire.ReleasedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var releasedAt);
        return new WindowsUpdateManifest(wire.Channel, version, url, wire.Sha256, wire.Size, wire.Mandatory,
            releasedAt, wire.Notes ?? string.Empty, wire.SignerThumbprint);
    }

    private async Task DownloadVerifiedAsync(WindowsUpdateManifest manifest, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only the headers are awaited here, so the body is streamed in chunks instead of being
        // buffered in memory.
        using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                size += read;
                // Checking after every chunk stops an oversized body early. For example, with
                // 100000 bytes declared, the second 81920-byte read brings the total to 163840 and
                // throws before that chunk is written.
                if (size > manifest.Size)
                    throw new UpdatePolicyException("the installer is larger than the manifest says.");
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read));
            }
        }
        // This catches a body shorter than declared, which the per-chunk check cannot see.
        if (size != manifest.Size)
            throw new UpdatePolicyException("the installer size does not match the manifest.");
        // Convert.ToHexString yields upper-case hex, so the comparison ignores case to accept a
        // lower-case manifest digest.
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdatePolicyException("the installer SHA-256 does not match the manifest.");
    }

    private static async Task VerifySignerAsync(string path, WindowsUpdateManifest manifest)
    {
        if (!OperatingSystem.IsWindows())
            throw new UpdatePolicyException("the installer signature can be verified only on Windows.");
        await using var stream = File.OpenRead(path);
        // Only SignerValid decides the result here; the hash was already compared while
        // downloading.
        var trust = await new WindowsFileTrustPrimitives().VerifyAsync(path, stream, manifest.Sha256, manifest.SignerThumbprint, CancellationToken.None);
        if (!trust.SignerValid)
            throw new UpdatePolicyException("the installer is not signed by RenleBex.");
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static void TryDelete(string path)
    {
        // A failed delete is ignored so that it cannot replace the status already being reported.
        try { File.Delete(path); } catch { }
    }

    private void SetBusy(bool value, string message)
    {
        busy = value;
        status = message;
        // An empty property name tells bindings that every property may have changed, including
        // HasUpdate, ActionLabel and CanAct.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

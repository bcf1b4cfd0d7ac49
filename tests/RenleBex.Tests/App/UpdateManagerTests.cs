/*
 * Checks WindowsUpdateManager against BackendStub's update feed. A release equal to the running
 * version is reported as current, and a newer one is offered. Installing then runs the downloaded
 * bytes through the manifest's size and SHA-256 checks and the signer check, and the installer
 * never starts if any of them fail. A feed with no release, or a backend that has stopped, offers
 * nothing; an unreachable backend leaves the check able to run again.
 */
using System.Security.Cryptography;
using RenleBex.App.Updates;
using RenleBex.Backend;
using RenleBex.DemoAdapters;

namespace RenleBex.Tests.App;

// WindowsUpdateManager against the backend stand-in's update feed.
public sealed class UpdateManagerTests
{
    [Fact]
    public async Task A_newer_release_is_offered_and_a_tampered_or_unverifiable_installer_never_starts()
    {
        // The 4096 random bytes written here are what the stub publishes as version 2.1.0.
        string installer = Path.Combine(Directory.CreateTempSubdirectory("renlebex-update-").FullName, "RenleBexSetup.exe");
        byte[] published = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(installer, published);
        await using var backend = await BackendStub.StartAsync(new BackendStubOptions
        {
            UpdateInstallerPath = installer, UpdateVersion = "2.1.0", UpdateNotes = "Faster connects", UpdateSignerThumbprint = new string('A', 40),
        });
        using var repository = new InMemoryVpnRepository();

        // Version 2.1 is shown as 2.1.0 and counts as equal to the published release, so nothing
        // is offered.
        var current = new WindowsUpdateManager(repository, backend.BaseUrl, new Version(2, 1));
        await current.CheckAsync();
        Assert.Equal((false, "RenleBex 2.1.0 is up to date.", "Check for updates"), (current.HasUpdate, current.Status, current.ActionLabel));

        // 2.0.9 is older than 2.1.0, so the release is offered with its notes and an install
        // action.
        var manager = new WindowsUpdateManager(repository, backend.BaseUrl, new Version(2, 0, 9));
        bool started = false;
        manager.InstallerStarted += (_, _) => started = true;
        await manager.CheckAsync();
        Assert.Equal((true, "Update 2.1.0 is available.", "Install 2.1.0", "Faster connects", true),
            (manager.HasUpdate, manager.Status, manager.ActionLabel, manager.ReleaseNotes, manager.CanAct));

        // Bytes of the same length but different content fail the hash check. A 4097-byte file is
        // rejected for its size rather than its hash.
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(4096));
        await manager.InstallAvailableAsync();
        Assert.Equal("Update rejected: the installer SHA-256 does not match the manifest.", manager.Status);
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(4097));
        await manager.InstallAvailableAsync();
        Assert.Equal("Update rejected: the installer is larger than the manifest says.", manager.Status);

        // The published bytes, but unsigned: refused at the signer check.
        File.WriteAllBytes(installer, published);
        // Right bytes but no valid signature: the installer never starts and the update stays on
        // offer. No copy is left at the versioned path under the RenleBex temp folder.
        await manager.InstallAvailableAsync();
        Assert.StartsWith("Update rejected: the installer signature ", manager.Status);
        Assert.False(started);
        Assert.True(manager.HasUpdate);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "RenleBex", "RenleBexSetup-2.1.0.exe")));
        Directory.Delete(Path.GetDirectoryName(installer)!, recursive: true);
    }

    [Fact]
    public async Task No_release_or_no_backend_offers_nothing()
    {
        using var repository = new InMemoryVpnRepository();
        // Default options publish no release, and version 1.0 is shown as 1.0.0.
        await using var none = await BackendStub.StartAsync(new BackendStubOptions());
        var manager = new WindowsUpdateManager(repository, none.BaseUrl, new Version(1, 0));
        await manager.CheckAsync();
        Assert.Equal((false, "RenleBex 1.0.0 is up to date."), (manager.HasUpdate, manager.Status));

        // Once the stub is stopped, the check reports a failure, and CanAct stays true so it can
        // be retried.
        await none.StopAsync();
        var offline = new WindowsUpdateManager(repository, none.BaseUrl, new Version(1, 0));
        await offline.CheckAsync();
        Assert.Equal((false, "Could not check for updates. Try again later.", true), (offline.HasUpdate, offline.Status, offline.CanAct));
    }
}

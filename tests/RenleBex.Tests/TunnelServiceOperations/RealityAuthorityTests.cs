/*
 * Tests the file-backed REALITY stores and gates on their own, with no service started. One test
 * checks that a runtime commitment is saved, reloaded exactly and rejected when its digest or
 * phase is invalid. Another checks a revision floor that refuses rollback and a second digest at
 * one revision. Another checks a device binding tied to a user SID and device id. The last two
 * check the feature gate that yields a capability only from a consistent manifest. Each test uses
 * a RealityTestRig for its temp directories and keys, and creates fresh store instances on the
 * same path to show what survives on disk.
 */
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Transport;

namespace RenleBex.Tests.TunnelServiceOperations;

public sealed class RealityAuthorityTests
{
    /// <summary>
    /// Builds a minimal profile whose digest is the given character repeated 64 times. Using 'c'
    /// gives a second digest for the same revision, and 'A' gives an uppercase one.
    /// </summary>
    private static VerifiedRealityTransportProfile Profile(long revision, char digit = 'a', long deviceId = 9, string? devicePublicKey = null) =>
        new(revision, "test-1", null!, null!, new string(digit, 64), 7, deviceId, devicePublicKey ?? "");

    [Fact]
    public async Task RuntimeStoreKeepsOneExactCommitmentAndRejectsAnInvalidOne()
    {
        using var rig = new RealityTestRig();
        var store = new FileRealityRuntimeStore(rig.RuntimePath);
        var route = new RealityEndpointRouteReceipt("127.0.0.1", 5, 5, "127.0.0.1", WindowsRealityEndpointRouteAuthority.OwnedMetric);
        var receipt = new RealityNativeReceipt(321, "/x/xray-1.json", new string('b', 64), "reality-" + new string('a', 64),
            [RealityTestRig.Dns], 77, route, new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc).AddTicks(9));
        var committed = new RealityRuntimeCommitment(Guid.NewGuid(), RealityTestRig.Owner(), 3, new string('a', 64), receipt,
            RealityRuntimePhase.Running, DateTimeOffset.UtcNow);

        // A store with no file loads null, not an empty commitment.
        Assert.Null(await store.LoadAsync(default));
        await store.SaveAsync(committed, default);
        // A new store instance on the same path reads the commitment back from disk.
        var loaded = (await new FileRealityRuntimeStore(rig.RuntimePath).LoadAsync(default))!;
        Assert.Equal((committed.OperationId, committed.Owner, committed.Phase, route, receipt.ProcessStartTimeUtc),
            (loaded.OperationId, loaded.Owner, loaded.Phase, loaded.Receipt.EndpointRoute, loaded.Receipt.ProcessStartTimeUtc));
        // The start time must come back with Kind Utc, not as a local or unspecified time.
        Assert.Equal(DateTimeKind.Utc, loaded.Receipt.ProcessStartTimeUtc!.Value.Kind);
        Assert.Equal(RealityTestRig.Dns, Assert.Single(loaded.Receipt.ExpectedDns!));

        // An uppercase envelope digest is refused at save time with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(committed with { EnvelopeSha256 = new string('A', 64) }, default).AsTask());
        // The phase is stored as a number here. Changing it from 1 to 9 makes the load throw
        // instead of returning a commitment.
        File.WriteAllText(rig.RuntimePath, File.ReadAllText(rig.RuntimePath).Replace("\"phase\":1", "\"phase\":9"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync(default).AsTask());
        // After ClearAsync the store loads null again, as it did before anything was saved.
        await store.ClearAsync(default);
        Assert.Null(await store.LoadAsync(default));
    }

    [Fact]
    public async Task RevisionFloorRejectsRollbackAndASecondDigestForTheSameRevision()
    {
        using var rig = new RealityTestRig();
        var path = Path.Combine(rig.StateDirectory, "revision.json");
        var revisions = new FileRealityProfileRevisionAuthority(path);

        Assert.True(await revisions.AcceptAsync(Profile(5), default));
        // Accepting the same revision with the same digest twice is allowed.
        Assert.True(await revisions.AcceptAsync(Profile(5), default));
        // The same revision with a different digest is refused.
        Assert.False(await revisions.AcceptAsync(Profile(5, 'c'), default));
        Assert.False(await revisions.AcceptAsync(Profile(4), default));
        // The uppercase digest is refused even though 7 is above the floor, and the refusal does
        // not raise the floor. Revision 6 is still accepted below.
        Assert.False(await revisions.AcceptAsync(Profile(7, 'A'), default));
        // A fresh authority on the same file accepts revision 6 with a new digest, so the floor of
        // 5 was persisted.
        Assert.True(await new FileRealityProfileRevisionAuthority(path).AcceptAsync(Profile(6, 'c'), default));
        // The floor is now 6, so a fresh instance refuses revision 5 even with its first digest.
        Assert.False(await new FileRealityProfileRevisionAuthority(path).AcceptAsync(Profile(5), default));
    }

    [Fact]
    public async Task DeviceBindingTrustsTheFirstKeyHolderAndOnlyANewerDeviceOfTheSameUser()
    {
        using var rig = new RealityTestRig();
        var bindings = new FileRealityDeviceBindingAuthority(Path.Combine(rig.StateDirectory, "device-binding.json"));
        var user = new AuthenticatedClientContext("S-1-5-21-1", 1, 4242, DateTimeOffset.UtcNow);
        var bound = Profile(3, devicePublicKey: rig.DevicePublicKey);

        // A 32-byte key other than the rig's device key is refused for a profile bound to the
        // device public key.
        Assert.False(await bindings.AcceptAsync(bound, user, Convert.ToBase64String(new byte[32]), default));
        Assert.True(await bindings.AcceptAsync(bound, user, rig.PrivateKey, default));
        // The same user, device and key are accepted again.
        Assert.True(await bindings.AcceptAsync(bound, user, rig.PrivateKey, default));
        // Another user SID is refused once the first user is bound.
        Assert.False(await bindings.AcceptAsync(bound, user with { UserSid = "S-1-5-21-2" }, rig.PrivateKey, default));
        // A lower device id than the bound 9 is refused.
        Assert.False(await bindings.AcceptAsync(bound with { DeviceId = 8 }, user, rig.PrivateKey, default));
        // A higher device id of the same user is accepted and replaces the binding.
        Assert.True(await bindings.AcceptAsync(bound with { DeviceId = 10 }, user, rig.PrivateKey, default));
        // After the move to device 10, the original device 9 is refused.
        Assert.False(await bindings.AcceptAsync(bound, user, rig.PrivateKey, default));
    }

    [Fact]
    public void FeatureGateOffersRealityOnlyForAnEnabledManifestWithVerifiedArtifacts()
    {
        using var rig = new RealityTestRig();
        // The rig writes a consistent manifest, so the gate is expected to yield a capability.
        var capability = RealityNativeFeatureGate.TryLoad(rig.ManifestPath, rig.Root)!;
        Assert.True(capability.ReleaseEnabled);
        Assert.Equal(rig.XrayPath, capability.XrayPath);
        // The manifest holds the uppercase hex hash, and the capability reports it in lowercase.
        Assert.Equal(RealityTestRig.Sha(rig.XrayPath).ToLowerInvariant(), capability.XraySha256);
        Assert.Equal(rig.Signer.ExportSubjectPublicKeyInfo(), capability.SignerSpki);
        // The minimum revision comes from the trust file, where the rig writes 2.
        Assert.Equal(2, capability.MinimumRevision);
    }

    [Fact]
    public void FeatureGateWithholdsRealityWhenDisabledTamperedOrIncomplete()
    {
        using var rig = new RealityTestRig();
        rig.WriteManifest(releaseEnabled: false);
        Assert.Null(RealityNativeFeatureGate.TryLoad(rig.ManifestPath, rig.Root));
        // A hash for the xray executable that does not match the file makes the gate withhold
        // REALITY.
        rig.WriteManifest(releaseEnabled: true, xraySha: new string('0', 64));
        Assert.Null(RealityNativeFeatureGate.TryLoad(rig.ManifestPath, rig.Root));
        rig.WriteManifest(releaseEnabled: true);
        // Appending a space changes the trust file's hash, so it no longer matches the manifest
        // entry.
        File.AppendAllText(rig.TrustPath, " ");
        Assert.Null(RealityNativeFeatureGate.TryLoad(rig.ManifestPath, rig.Root));
        // A manifest with only a schema and no reality section yields null.
        File.WriteAllText(rig.ManifestPath, "{\"schema\":1}");
        Assert.Null(RealityNativeFeatureGate.TryLoad(rig.ManifestPath, rig.Root));
        // A missing manifest also yields null rather than throwing.
        Assert.Null(RealityNativeFeatureGate.TryLoad(Path.Combine(rig.Root, "missing.json"), rig.Root));
    }
}

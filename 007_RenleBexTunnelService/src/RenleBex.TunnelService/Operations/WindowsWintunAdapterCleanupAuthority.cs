/*
 * Lists and removes Wintun network adapters that belong to RenleBex. A device counts as owned only
 * when it has a nonzero LUID, a nonblank instance ID and the exact friendly name "RenleBex", plus
 * a Wintun instance ID prefix. An SWD\Wintun\ prefix is enough on its own, while ROOT\WINTUN\ also
 * needs a "Wintun" hardware ID. RemoveExactAsync enumerates devices again and removes one only
 * when exactly one current device matches the recorded instance ID and LUID.
 */
namespace RenleBex.TunnelService.Operations;

/// <summary>
/// One device as reported by the native enumeration. The LUID links it to the network stack.
/// </summary>
public sealed record WindowsAdapterDevice(
    string InstanceId,
    string FriendlyName,
    IReadOnlyList<string> HardwareIds,
    ulong Luid);

public sealed class WindowsWintunAdapterCleanupAuthority : IAdapterCleanupAuthority
{
    private readonly IWindowsAdapterNative native;

    public WindowsWintunAdapterCleanupAuthority() : this(new WindowsAdapterNative())
    {
    }

    public WindowsWintunAdapterCleanupAuthority(IWindowsAdapterNative native)
    {
        this.native = native;
    }

    public Task<IReadOnlyList<AdapterSnapshot>> InventoryOwnedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<AdapterSnapshot>>(
            native.EnumerateNetworkAdapters()
                .Where(IsExactOwnedWintun)
                .Select(item => new AdapterSnapshot(item.InstanceId, item.FriendlyName, item.Luid, true))
                .ToArray());
    }

    public Task RemoveExactAsync(AdapterSnapshot adapter, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The recorded snapshot must itself claim ownership, have a nonzero LUID and instance ID,
        // and carry the exact name before any enumeration happens.
        if (!adapter.IsRenleBexOwned ||
            adapter.Luid == 0 ||
            string.IsNullOrWhiteSpace(adapter.InstanceId) ||
            !string.Equals(adapter.Name, "RenleBex", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Adapter ownership is not exact.");
        }

        // Instance IDs are compared case-insensitively and LUIDs exactly. The device must still
        // pass the ownership test at removal time.
        var matches = native.EnumerateNetworkAdapters()
            .Where(item => IsExactOwnedWintun(item) &&
                string.Equals(item.InstanceId, adapter.InstanceId, StringComparison.OrdinalIgnoreCase) &&
                item.Luid == adapter.Luid)
            .Take(2)
            .ToArray();
        // No match, or more than one match, throws, so nothing is removed when the identity is
        // stale or ambiguous.
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("The recorded adapter identity is absent or ambiguous.");
        }

        native.RemoveDevice(matches[0].InstanceId);
        return Task.CompletedTask;
    }

    private static bool IsExactOwnedWintun(WindowsAdapterDevice item)
    {
        if (item.Luid == 0 ||
            string.IsNullOrWhiteSpace(item.InstanceId) ||
            !string.Equals(item.FriendlyName, "RenleBex", StringComparison.Ordinal))
        {
            return false;
        }

        // A software-device instance under the Wintun enumerator counts as owned without checking
        // hardware IDs.
        if (item.InstanceId.StartsWith(
            "SWD\\Wintun\\",
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A root-enumerated instance also needs a "Wintun" hardware ID, compared
        // case-insensitively.
        return item.InstanceId.StartsWith(
                "ROOT\\WINTUN\\",
                StringComparison.OrdinalIgnoreCase) &&
            item.HardwareIds.Any(id => string.Equals(
                id,
                "Wintun",
                StringComparison.OrdinalIgnoreCase));
    }
}

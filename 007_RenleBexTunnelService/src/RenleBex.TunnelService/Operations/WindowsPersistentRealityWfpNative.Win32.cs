/*
 * Installs, inspects and removes persistent Windows Filtering Platform rules that act as a
 * per-lease kill switch for outbound connections. Each lease owns up to five filters, and their
 * keys are derived from the lease ID and a role name, so later calls can find or delete them
 * without storing any IDs. InstallBootstrapLease blocks all IPv4 and IPv6 connects except one
 * executable's TCP connection to an endpoint on port 443. BindExactTunnel then permits traffic on
 * one adapter, but only after Inspect confirms the bootstrap filters are intact. Every public
 * method opens its own engine handle, and each write runs inside a read-write WFP transaction.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;

namespace RenleBex.TunnelService.Operations;

[SupportedOSPlatform("windows")]
public sealed class WindowsPersistentRealityWfpNative : IWindowsRealityWfpNative
{
    /// <summary>
    /// Every provider, sublayer and filter this class creates is tagged with these keys, and
    /// OwnedFilterKeys selects filters by ProviderKey.
    /// </summary>
    private static readonly Guid ProviderKey = new("44c2025b-2ce5-4ac9-a588-302e32de1217");
    private static readonly Guid SublayerKey = new("04e2e89a-810a-48a0-92aa-a9b66cec278c");
    /// <summary>
    /// WFP status codes that some calls tolerate, so a missing filter or an existing provider does
    /// not count as a failure.
    /// </summary>
    private const uint FilterNotFound = 0x8032_0003;
    private const uint AlreadyExists = 0x8032_0009;
    private const string ServiceName = "RenleBex Tunnel Service";

    /// <summary>
    /// Provider and sublayer creation happens outside the transaction; only the lease's filters are
    /// swapped atomically. Deleting the lease's roles first also drops any tunnel permits from an
    /// earlier binding, so a reinstalled lease starts unbound. Within the sublayer, the permit
    /// filter at weight 14 sits above the unconditioned blocks at weight 0.
    /// </summary>
    public void InstallBootstrapLease(string leaseId, string executablePath, IPAddress endpoint)
    {
        RequireWindows();
        ValidateInputs(leaseId, executablePath, endpoint);
        using var engine = Open();
        EnsureProviderAndSublayer(engine);
        Transaction(engine, () =>
        {
            DeleteRoleFilters(engine, leaseId);
            using var app = AppIdCondition(executablePath);
            AddFilter(engine, leaseId, "endpoint-v4", FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 14,
                app.Condition,
                UInt8Condition(FWPM_CONDITION_IP_PROTOCOL, 6),
                UInt32Condition(FWPM_CONDITION_IP_REMOTE_ADDRESS, BinaryPrimitives.ReadUInt32BigEndian(endpoint.GetAddressBytes())),
                UInt16Condition(FWPM_CONDITION_IP_REMOTE_PORT, 443));
            // Block filters have no conditions, so they match every connect at their layer that no
            // heavier permit in the sublayer has already allowed.
            AddFilter(engine, leaseId, "block-v4", FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, 0);
            AddFilter(engine, leaseId, "block-v6", FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, 0);
        });
    }

    /// <summary>
    /// A LUID of zero is rejected because Inspect treats zero as unbound. The bootstrap must pass
    /// the exact check first, so an adapter can't be permitted for a lease that lacks its kill
    /// switch.
    /// </summary>
    public void BindExactTunnel(string leaseId, ulong adapterLuid)
    {
        RequireWindows();
        ValidateLeaseId(leaseId);
        if (adapterLuid == 0) throw new UnauthorizedAccessException("REALITY TUN LUID is invalid.");
        using var engine = Open();
        if (!Inspect(engine, leaseId).IsBootstrapOnly)
            throw new InvalidOperationException("REALITY WFP bootstrap is not exact.");
        Transaction(engine, () =>
        {
            // Each filter gets its own OwnedCondition because the UInt64 value lives in unmanaged
            // memory that is freed when the using scope ends, at the end of the lambda.
            using var v4 = UInt64Condition(FWPM_CONDITION_IP_LOCAL_INTERFACE, adapterLuid);
            AddFilter(engine, leaseId, "tun-v4", FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 15, v4.Condition);
            using var v6 = UInt64Condition(FWPM_CONDITION_IP_LOCAL_INTERFACE, adapterLuid);
            AddFilter(engine, leaseId, "tun-v6", FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 15, v6.Condition);
        });
    }

    public RealityWfpLeaseObservation InspectExactLease(string leaseId)
    {
        RequireWindows(); ValidateLeaseId(leaseId);
        using var engine = Open();
        return Inspect(engine, leaseId);
    }

    public void RemoveExactLease(string leaseId)
    {
        RequireWindows(); ValidateLeaseId(leaseId);
        using var engine = Open();
        Transaction(engine, () => DeleteRoleFilters(engine, leaseId));
    }

    public int CountOwnedFilters()
    {
        RequireWindows(); using var engine = Open();
        return OwnedFilterKeys(engine).Length;
    }

    public void RemoveAllOwnedFilters()
    {
        RequireWindows();
        using var engine = Open();
        var keys = OwnedFilterKeys(engine);
        // The keys are captured before the transaction begins, and every delete status is thrown
        // on, so any failure aborts the whole removal.
        Transaction(engine, () => { foreach (var key in keys) { var item = key; FwpmFilterDeleteByKey0(engine, ref item).ThrowIfFailed(); } });
    }

    /// <summary>
    /// Enumerates every filter in the engine and keeps those with this class's provider key;
    /// Distinct guards against a key appearing twice.
    /// </summary>
    private static Guid[] OwnedFilterKeys(HFWPENG engine)
    {
        FwpmFilterEnum0(engine, out SafeFwpmArray<FWPM_FILTER0> filters).ThrowIfFailed();
        using (filters)
            return filters.Where(value => value.providerKey == ProviderKey)
                .Select(value => value.filterKey)
                .Distinct().ToArray();
    }

    private static RealityWfpLeaseObservation Inspect(HFWPENG engine, string leaseId)
    {
        // The non-short-circuit & runs all three lookups. The endpoint filter must carry exactly 4
        // conditions, matching the four that InstallBootstrapLease adds.
        var bootstrap = GetFilter(engine, RoleKey(leaseId, "endpoint-v4"), FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 4)
            & GetFilter(engine, RoleKey(leaseId, "block-v4"), FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, 0)
            & GetFilter(engine, RoleKey(leaseId, "block-v6"), FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, 0);
        var tunV4 = GetTunnelFilter(engine, RoleKey(leaseId, "tun-v4"), FWPM_LAYER_ALE_AUTH_CONNECT_V4);
        var tunV6 = GetTunnelFilter(engine, RoleKey(leaseId, "tun-v6"), FWPM_LAYER_ALE_AUTH_CONNECT_V6);
        // The lease counts as bound only when both tunnel filters exist and carry the same nonzero
        // LUID. If v4 is 7 and v6 is null or 8, tun is false and no LUID is reported.
        var tun = tunV4 is { } v4 && v4 != 0 && v4 == tunV6;
        return new RealityWfpLeaseObservation(bootstrap, tun, tun ? tunV4 : null);
    }

    private static bool GetFilter(HFWPENG engine, Guid key, Guid layer, FWP_ACTION_TYPE action, uint conditionCount)
    {
        var query = key;
        var status = FwpmFilterGetByKey0(engine, ref query, out var structured);
        // Not found means false; any other failure status throws instead of being read as absent.
        if ((uint)status == FilterNotFound) return false; status.ThrowIfFailed();
        using (structured)
        {
            var value = structured.Value ?? throw new InvalidDataException("WFP filter inventory was empty.");
            // Every identity field plus the persistent flag must match, so a filter with a
            // colliding key but a different layer, action or owner is not accepted.
            return value.filterKey == key && value.layerKey == layer && value.subLayerKey == SublayerKey
                && value.providerKey == ProviderKey && value.action.type == action
                && value.flags.HasFlag(FWPM_FILTER_FLAG.FWPM_FILTER_FLAG_PERSISTENT)
                && value.numFilterConditions == conditionCount;
        }
    }

    private static ulong? GetTunnelFilter(HFWPENG engine, Guid key, Guid layer)
    {
        var query = key;
        var status = FwpmFilterGetByKey0(engine, ref query, out var structured);
        if ((uint)status == FilterNotFound) return null; status.ThrowIfFailed();
        using (structured)
        {
            var value = structured.Value ?? throw new InvalidDataException("WFP tunnel filter inventory was empty.");
            if (value.filterKey != key || value.layerKey != layer || value.subLayerKey != SublayerKey || value.providerKey != ProviderKey
                || value.action.type != FWP_ACTION_TYPE.FWP_ACTION_PERMIT
                || !value.flags.HasFlag(FWPM_FILTER_FLAG.FWPM_FILTER_FLAG_PERSISTENT)
                || value.numFilterConditions != 1) return null;
            // With exactly one condition, it must be an equality test on the local interface
            // holding a UInt64 LUID; anything else returns null rather than throwing.
            var condition = value.FilterConditions.SingleOrDefault();
            return condition.fieldKey == FWPM_CONDITION_IP_LOCAL_INTERFACE
                && condition.matchType == FWP_MATCH_TYPE.FWP_MATCH_EQUAL
                && condition.conditionValue.type == FWP_DATA_TYPE.FWP_UINT64
                ? condition.conditionValue.uint64?.Value : null;
        }
    }

    private static void EnsureProviderAndSublayer(HFWPENG engine)
    {
        FWPM_PROVIDER0 provider = new()
        {
            providerKey = ProviderKey,
            displayData = new() { name = "RenleBex REALITY", description = "RenleBex persistent REALITY kill switch" },
            flags = FWPM_PROVIDER_FLAG.FWPM_PROVIDER_FLAG_PERSISTENT,
            serviceName = ServiceName,
        };
        // AlreadyExists is accepted, so repeated installs reuse the persistent provider and
        // sublayer instead of failing.
        var status = FwpmProviderAdd0(engine, ref provider, default);
        if ((uint)status != AlreadyExists) status.ThrowIfFailed();
        FWPM_SUBLAYER0 sublayer = new()
        {
            subLayerKey = SublayerKey,
            displayData = new() { name = "RenleBex REALITY", description = "RenleBex REALITY policy" },
            flags = FWPM_SUBLAYER_FLAG.FWPM_SUBLAYER_FLAG_PERSISTENT,
            providerKey = new GuidPtr(ProviderKey),
            weight = 32_512,
        };
        status = FwpmSubLayerAdd0(engine, ref sublayer, default);
        if ((uint)status != AlreadyExists) status.ThrowIfFailed();
    }

    private static void AddFilter(HFWPENG engine, string leaseId, string role, Guid layer, FWP_ACTION_TYPE action, byte weight, params FWPM_FILTER_CONDITION0[] conditions)
    {
        // With no conditions, no buffer is allocated and a null condition pointer is passed.
        using var ownedConditions = conditions.Length == 0 ? null : AllocateConditions(conditions);
        FWPM_FILTER0 filter = new()
        {
            filterKey = RoleKey(leaseId, role),
            displayData = new() { name = "RenleBex REALITY " + role, description = leaseId },
            flags = FWPM_FILTER_FLAG.FWPM_FILTER_FLAG_PERSISTENT,
            providerKey = new GuidPtr(ProviderKey),
            layerKey = layer, subLayerKey = SublayerKey,
            weight = new() { type = FWP_DATA_TYPE.FWP_UINT8, uint8 = weight },
            action = new() { type = action },
            numFilterConditions = checked((uint)conditions.Length),
            filterCondition = ownedConditions?.DangerousGetHandle() ?? IntPtr.Zero,
        };
        ulong filterId = 0;
        FwpmFilterAdd0(engine, ref filter, default, ref filterId).ThrowIfFailed();
    }

    private static void DeleteRoleFilters(HFWPENG engine, string leaseId)
    {
        // Filters missing for a role are skipped, so this works on partially installed or already
        // removed leases.
        foreach (var role in new[] { "tun-v6", "tun-v4", "endpoint-v4", "block-v6", "block-v4" })
        {
            var key = RoleKey(leaseId, role);
            var status = FwpmFilterDeleteByKey0(engine, ref key);
            if ((uint)status != FilterNotFound) status.ThrowIfFailed();
        }
    }

    private static SafeHFWPENG Open()
    {
        FwpmEngineOpen0(null, Rpc.RPC_C_AUTHN.RPC_C_AUTHN_DEFAULT, IntPtr.Zero, IntPtr.Zero, out var engine).ThrowIfFailed();
        return engine;
    }

    private static void Transaction(HFWPENG engine, Action body)
    {
        FwpmTransactionBegin0(engine, FWPM_TXN.FWPM_TXN_READ_WRITE).ThrowIfFailed();
        // On any exception the transaction is aborted, the abort status is ignored and the
        // original exception is rethrown; on success it is committed only after body returns.
        try { body(); FwpmTransactionCommit0(engine).ThrowIfFailed(); }
        catch { FwpmTransactionAbort0(engine); throw; }
    }

    private static FWPM_FILTER_CONDITION0 UInt8Condition(Guid field, byte value) => new()
    {
        fieldKey = field, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
        conditionValue = new() { type = FWP_DATA_TYPE.FWP_UINT8, uint8 = value },
    };

    private static FWPM_FILTER_CONDITION0 UInt16Condition(Guid field, ushort value) => new()
    {
        fieldKey = field, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
        conditionValue = new() { type = FWP_DATA_TYPE.FWP_UINT16, uint16 = value },
    };

    private static FWPM_FILTER_CONDITION0 UInt32Condition(Guid field, uint value) => new()
    {
        fieldKey = field, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
        conditionValue = new() { type = FWP_DATA_TYPE.FWP_UINT32, uint32 = value },
    };

    /// <summary>
    /// The 64-bit value is passed by pointer, so it is placed in CoTaskMem and returned together
    /// with its owner, which must outlive the AddFilter call.
    /// </summary>
    private static OwnedCondition UInt64Condition(Guid field, ulong value)
    {
        var owner = new SafeCoTaskMemStruct<ulong>(value);
        return new(new()
        {
            fieldKey = field, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new() { type = FWP_DATA_TYPE.FWP_UINT64, uint64 = owner },
        }, owner);
    }

    private sealed class OwnedCondition : IDisposable
    {
        private readonly IDisposable[] owner;
        public OwnedCondition(FWPM_FILTER_CONDITION0 condition, params IDisposable[] owners) { owner = owners; Condition = condition; }
        public FWPM_FILTER_CONDITION0 Condition { get; }
        /// <summary>
        /// Owners are disposed in reverse order of the params list; for AppIdCondition, the data
        /// buffer is freed before the blob struct.
        /// </summary>
        public void Dispose() { foreach (var item in owner.Reverse()) item.Dispose(); }
    }

    /// <summary>
    /// The app ID bytes and the FWP_BYTE_BLOB that points to them both live in CoTaskMem, because
    /// the condition holds a pointer to the blob, which in turn points to the data.
    /// </summary>
    private static OwnedCondition AppIdCondition(string path)
    {
        FwpmGetAppIdFromFileName0(path, out var bytes).ThrowIfFailed();
        if (bytes is null) throw new InvalidDataException("WFP application identity was empty.");
        var data = new SafeCoTaskMemHandle(bytes);
        var blob = new FWP_BYTE_BLOB { size = checked((uint)bytes.Length), data = data.DangerousGetHandle() };
        var blobOwner = new SafeCoTaskMemStruct<FWP_BYTE_BLOB>(blob);
        return new(new()
        {
            fieldKey = FWPM_CONDITION_ALE_APP_ID,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new() { type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE, byteBlob = blobOwner },
        }, blobOwner, data);
    }

    private static SafeCoTaskMemHandle AllocateConditions(FWPM_FILTER_CONDITION0[] conditions)
    {
        var size = Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
        // Allocates a contiguous array with one native struct per condition. With four conditions,
        // entry 2 is written at offset 2 × size; fresh memory needs no delete of old contents.
        var handle = new SafeCoTaskMemHandle(checked((nuint)(size * conditions.Length)));
        for (var index = 0; index < conditions.Length; index++)
            Marshal.StructureToPtr(conditions[index], IntPtr.Add(handle.DangerousGetHandle(), index * size), false);
        return handle;
    }

    /// <summary>
    /// Deterministic, so the same lease and role always give the same key. The first 16 bytes of
    /// the SHA-256 hash are used, with two bytes masked. If bytes[6] is 0xA7 it becomes 0x57, and
    /// if bytes[8] is 0xFF it becomes 0xBF.
    /// </summary>
    private static Guid RoleKey(string leaseId, string role)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(leaseId + "|" + role));
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new(bytes.AsSpan(0, 16));
    }

    private static void ValidateInputs(string leaseId, string executablePath, IPAddress endpoint)
    {
        ValidateLeaseId(leaseId);
        // Only IPv4 endpoints pass, which the 4-byte big-endian read at the endpoint-v4 filter
        // depends on.
        if (!Path.IsPathFullyQualified(executablePath) || !File.Exists(executablePath) || endpoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new UnauthorizedAccessException("REALITY WFP inputs are invalid.");
    }

    private static void ValidateLeaseId(string? leaseId)
    {
        // Requires 72 characters: the 8-character prefix plus 64 lowercase hex characters.
        // Uppercase hex is rejected.
        if (leaseId is not { Length: 72 } || !leaseId.StartsWith("reality-", StringComparison.Ordinal)
            || leaseId.AsSpan(8).ContainsAnyExcept("0123456789abcdef"))
            throw new UnauthorizedAccessException("REALITY WFP lease ID is invalid.");
    }

    private static void RequireWindows()
    {
        // A runtime check alongside the platform attribute, so non-Windows callers get a clear
        // exception before any WFP call.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WFP is Windows-only.");
    }
}

/*
 * Holds the connection parameters for one REALITY endpoint and turns them into an Xray JSON
 * configuration. The constructor accepts each value only in a single canonical spelling and
 * otherwise throws ArgumentException naming the offending parameter, so every constructed profile
 * carries values that passed these checks. CreateWindows reads the profile's properties into an
 * anonymous object graph and serializes it. That graph defines a TUN inbound covering all IPv4 and
 * IPv6 traffic, a routing rule that sends this traffic to a VLESS outbound over REALITY, and a
 * blackhole outbound.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenleBex.Core.Transport;

public sealed class RealityEndpointProfile
{
    private static readonly Regex ServerIdPattern = new("\\A[a-z0-9][a-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// 43 unpadded base64url characters carry 258 bits, which is exactly 32 bytes plus two spare
    /// bits in the last character.
    /// </summary>
    private static readonly Regex PublicKeyPattern = new("\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The short ID is 16 lowercase hex digits, which is eight bytes.
    /// </summary>
    private static readonly Regex ShortIdPattern = new("\\A[0-9a-f]{16}\\z", RegexOptions.CultureInvariant);

    public RealityEndpointProfile(
        string serverId,
        string endpointIpv4,
        string userId,
        string publicKey,
        string shortId,
        string serverName,
        IReadOnlyList<string>? dns = null,
        string? underlayInterfaceName = null)
    {
        if (!ServerIdPattern.IsMatch(serverId))
        {
            throw new ArgumentException("REALITY server ID is invalid.", nameof(serverId));
        }

        if (!IsCanonicalIpv4(endpointIpv4))
        {
            throw new ArgumentException("REALITY endpoint must be a canonical IPv4 literal.", nameof(endpointIpv4));
        }

        // The ID is parsed with format "D" and then reformatted, and the result must match the
        // input exactly. A UUID written with uppercase hex parses successfully but is rejected,
        // because ToString("D") emits lowercase.
        if (!Guid.TryParseExact(userId, "D", out var guid)
            || !string.Equals(userId, guid.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException("VLESS user ID must be a canonical lowercase UUID.", nameof(userId));
        }

        if (!IsCanonicalBase64Url32(publicKey))
        {
            throw new ArgumentException("REALITY public key must be canonical base64url.", nameof(publicKey));
        }

        if (!ShortIdPattern.IsMatch(shortId))
        {
            throw new ArgumentException("REALITY short ID must be eight lowercase bytes.", nameof(shortId));
        }

        if (!IsCanonicalDnsName(serverName))
        {
            throw new ArgumentException("REALITY server name is invalid.", nameof(serverName));
        }

        ServerId = serverId;
        EndpointIpv4 = endpointIpv4;
        UserId = userId;
        PublicKey = publicKey;
        ShortId = shortId;
        ServerName = serverName;
        // ToArray copies the DNS list, so later changes to the caller's list do not reach the
        // profile. A null list becomes an empty one.
        Dns = (dns ?? []).ToArray();
        if (underlayInterfaceName is not null
            && (underlayInterfaceName.Length is < 1 or > 256 || underlayInterfaceName.Any(char.IsControl)))
        {
            throw new ArgumentException("Underlay interface name is invalid.", nameof(underlayInterfaceName));
        }

        // A null interface name is stored as an empty string, and that empty string is what
        // CreateWindows writes to sockopt.interface.
        UnderlayInterfaceName = underlayInterfaceName ?? string.Empty;
    }

    public string ServerId { get; }
    public string EndpointIpv4 { get; }
    public string UserId { get; }
    public string PublicKey { get; }
    public string ShortId { get; }
    public string ServerName { get; }
    public IReadOnlyList<string> Dns { get; }
    public string UnderlayInterfaceName { get; }

    private static bool IsCanonicalIpv4(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        foreach (var part in parts)
        {
            // A part is rejected if it is longer than three characters, has a leading zero, or
            // contains a non-digit. The explicit digit check excludes signs and whitespace before
            // byte.TryParse enforces the range 0 to 255.
            if (part.Length is < 1 or > 3
                || part.Length > 1 && part[0] == '0'
                || part.Any(character => character is < '0' or > '9')
                || !byte.TryParse(part, out _))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsCanonicalBase64Url32(string value)
    {
        if (!PublicKeyPattern.IsMatch(value))
        {
            return false;
        }
        try
        {
            // The base64url alphabet is mapped back to standard base64, and one '=' is appended to
            // pad 43 characters to 44.
            var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
            if (bytes.Length != 32)
            {
                return false;
            }
            // Re-encoding the bytes and comparing with the input rejects keys whose spare bits are
            // nonzero. Such keys decode to the same bytes but differ in text.
            var canonical = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return string.Equals(value, canonical, StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool IsCanonicalDnsName(string value)
    {
        // The name is rejected if it contains any uppercase letter or its total length is outside
        // 1 to 253.
        if (value.Length is < 1 or > 253
            || !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return false;
        }

        var labels = value.Split('.');
        // At least two labels are required, so "localhost" fails. An empty label, as in "a..b" or
        // a trailing dot, fails the 1-to-63 length check. Hyphens may appear only inside a label.
        return labels.Length >= 2 && labels.All(label =>
            label.Length is >= 1 and <= 63
            && IsLowerAlphaNumeric(label[0])
            && IsLowerAlphaNumeric(label[^1])
            && label.All(character => IsLowerAlphaNumeric(character) || character == '-'));
    }

    private static bool IsLowerAlphaNumeric(char character) =>
        character is >= 'a' and <= 'z' or >= '0' and <= '9';
}

public static class XrayRealityConfiguration
{
    public static string CreateWindows(RealityEndpointProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The anonymous type's property names become the JSON keys exactly as written, including
        // MTU in uppercase and interface through the @ escape.
        var configuration = new
        {
            log = new { loglevel = "warning" },
            inbounds = new object[]
            {
                new
                {
                    // This tag is referenced by the routing rule's inboundTag, just as
                    // renlebex-reality is referenced by its outboundTag. Renaming either tag
                    // requires changing the rule too.
                    tag = "renlebex-tun",
                    port = 0,
                    protocol = "tun",
                    settings = new
                    {
                        name = "RenleBexReality",
                        interfaceName = "RenleBexReality",
                        MTU = 1_380,
                        address = new[] { "10.255.0.1/30", "fd00:6b6f:6e6e::1/126" },
                        dns = profile.Dns,
                        autoSystemRoutingTable = new[] { "0.0.0.0/0", "::/0" }
                    }
                }
            },
            outbounds = new object[]
            {
                new
                {
                    // The outbound always dials port 443 at the validated IPv4 literal, so no DNS
                    // lookup is needed to reach the server.
                    tag = "renlebex-reality",
                    protocol = "vless",
                    settings = new
                    {
                        address = profile.EndpointIpv4,
                        port = 443,
                        id = profile.UserId,
                        encryption = "none",
                        flow = "xtls-rprx-vision"
                    },
                    streamSettings = new
                    {
                        network = "raw",
                        security = "reality",
                        sockopt = new { @interface = profile.UnderlayInterfaceName },
                        realitySettings = new
                        {
                            fingerprint = "chrome",
                            serverName = profile.ServerName,
                            publicKey = profile.PublicKey,
                            shortId = profile.ShortId,
                            spiderX = string.Empty
                        }
                    }
                },
                new { tag = "renlebex-block", protocol = "blackhole" }
            },
            routing = new
            {
                domainStrategy = "IPIfNonMatch",
                rules = new[]
                {
                    new { type = "field", inboundTag = new[] { "renlebex-tun" }, outboundTag = "renlebex-reality" }
                }
            }
        };
        // Serialization uses default options, producing compact JSON with no naming policy
        // applied.
        return JsonSerializer.Serialize(configuration);
    }
}

/*
 * Checks a privileged request field by field and throws ProtocolException on the first violation,
 * so the caller gets either no exception or one message naming the bad field.
 * Validate(PrivilegedRequest) checks the version and request id, requires the payload type to
 * match the operation, and then calls the payload-specific overload. The other five payload types
 * get no further checks. String fields go through RejectSyntax, which bars characters such as
 * newlines, brackets, '=' and ';'. They must also be canonical, meaning they come back unchanged
 * after parsing and reformatting.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RenleBex.Privileged.Protocol;

public static class ProtocolValidators
{
    /// <summary>
    /// Used only to confirm that a hostname is already in its ASCII form.
    /// </summary>
    private static readonly IdnMapping Idn = new();

    public static void Validate(PrivilegedRequest request)
    {
        if (request.Version != ProtocolCodec.Version)
        {
            throw new ProtocolException("Unsupported protocol version.");
        }

        if (request.RequestId == Guid.Empty)
        {
            throw new ProtocolException("requestId must not be empty.");
        }

        // An operation value outside the named members falls to the default arm and is rejected. A
        // null payload is rejected too, because 'is' is false for null.
        var payloadMatches = request.Operation switch
        {
            PrivilegedOperation.Connect => request.Payload is ConnectPayload,
            PrivilegedOperation.Disconnect => request.Payload is DisconnectPayload,
            PrivilegedOperation.Status => request.Payload is StatusPayload,
            PrivilegedOperation.Reconcile => request.Payload is ReconcilePayload,
            PrivilegedOperation.ConnectReality => request.Payload is RealityConnectPayload,
            PrivilegedOperation.DisconnectReality => request.Payload is RealityDisconnectPayload,
            PrivilegedOperation.RealityStatus => request.Payload is RealityStatusPayload,
            PrivilegedOperation.ConnectTransportProfile => request.Payload is ConnectTransportProfilePayload,
            _ => false,
        };
        if (!payloadMatches)
        {
            throw new ProtocolException("Operation payload does not match operation.");
        }

        if (request.Payload is ConnectPayload connect)
        {
            Validate(connect);
        }

        if (request.Payload is RealityConnectPayload reality)
        {
            Validate(reality);
        }

        if (request.Payload is ConnectTransportProfilePayload transportProfile)
        {
            Validate(transportProfile);
        }
    }

    public static void Validate(ConnectPayload value)
    {
        ValidateKey(value.PrivateKeyBase64, "privateKeyBase64");
        ValidateKey(value.ServerPublicKeyBase64, "serverPublicKeyBase64");
        ValidateCanonicalIp(value.AssignedIpv4, AddressFamily.InterNetwork, "assignedIpv4");

        // IsDefault catches an uninitialised ImmutableArray, whose Length would throw. The
        // short-circuit checks it first.
        if (value.Dns.IsDefault || value.Dns.Length is < 1 or > 2)
        {
            throw new ProtocolException("dns must contain one or two addresses.");
        }

        foreach (var dns in value.Dns)
        {
            // DNS entries may be IPv4 or IPv6 (family is null), whereas assignedIpv4 above must be
            // IPv4. Both must be canonical.
            ValidateCanonicalIp(dns, null, "dns");
        }

        ValidateEndpointHost(value.EndpointHost);
        Range(value.EndpointPort, 1, 65535, "endpointPort");

        if (value.AllowedIps.IsDefault
            || value.AllowedIps.Length is not 2
            || value.AllowedIps[0] is not "0.0.0.0/0"
            || value.AllowedIps[1] is not "::/0")
        {
            throw new ProtocolException("allowedIps does not match current policy.");
        }

        // jmin and jmax are each range-checked and then ordered: jmin 40 with jmax 70 passes,
        // while jmin 70 with jmax 40 fails.
        Range(value.Jc, 0, 128, "jc");
        Range(value.Jmin, 0, 1280, "jmin");
        Range(value.Jmax, 0, 1280, "jmax");
        if (value.Jmin > value.Jmax)
        {
            throw new ProtocolException("jmin must not exceed jmax.");
        }

        Range(value.S1, 0, 128, "s1");
        Range(value.S2, 0, 128, "s2");
        Range(value.S3, 0, 128, "s3");
        Range(value.S4, 0, 128, "s4");
        ValidateHeader(value.H1, "h1");
        ValidateHeader(value.H2, "h2");
        ValidateHeader(value.H3, "h3");
        ValidateHeader(value.H4, "h4");
    }

    public static void Validate(RealityConnectPayload value)
    {
        // The limit counts UTF-8 bytes, not characters. A 20,000-character string of two-byte
        // characters counts as 40,000 bytes and fails.
        if (string.IsNullOrWhiteSpace(value.SignedEnvelopeJson)
            || System.Text.Encoding.UTF8.GetByteCount(value.SignedEnvelopeJson)
                > 32768)
        {
            throw new ProtocolException("signedEnvelopeJson length is invalid.");
        }
    }

    public static void Validate(ConnectTransportProfilePayload value)
    {
        ValidateKey(value.PrivateKeyBase64, "privateKeyBase64");
        // Reuses the envelope length check by wrapping the string in a temporary
        // RealityConnectPayload.
        Validate(new RealityConnectPayload(value.SignedEnvelopeJson));
    }

    private static void ValidateKey(string? value, string field)
    {
        // A 32-byte key in padded base64 is always 44 characters (ceil(32/3)*4 = 44). The length
        // and ASCII checks run before decoding.
        if (value is null || value.Length != 44 || value.Any(static c => !char.IsAscii(c)))
        {
            throw new ProtocolException(field + " must be exactly 44 ASCII characters.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value);
        }
        catch (FormatException error)
        {
            throw new ProtocolException(field + " is not canonical base64.", error);
        }

        // Re-encoding and comparing rejects input that decodes but is not the standard encoding,
        // for example one with non-zero unused trailing bits or embedded whitespace.
        if (bytes.Length != 32 || Convert.ToBase64String(bytes) != value)
        {
            throw new ProtocolException(field + " is not a canonical 32-byte key.");
        }
    }

    private static void ValidateCanonicalIp(string value, AddressFamily? family, string field)
    {
        RejectSyntax(value, field);
        // '%' is rejected first because TryParse accepts IPv6 scope suffixes. The ToString
        // comparison then requires canonical text: '2001:DB8::1' reformats as '2001:db8::1' and
        // fails, and '0:0::1' reformats as '::1' and fails.
        if (!value.Contains('%', StringComparison.Ordinal)
            && IPAddress.TryParse(value, out var address)
            && (address.AddressFamily != AddressFamily.InterNetworkV6 || address.ScopeId == 0)
            && (family is null || address.AddressFamily == family)
            && address.ToString() == value)
        {
            return;
        }

        throw new ProtocolException(field + " is not a canonical unscoped IP literal.");
    }

    private static void ValidateEndpointHost(string? value)
    {
        RejectSyntax(value, "endpointHost");
        // RejectSyntax has already thrown for null or empty input, so value is non-null here.
        if (value!.Contains('%', StringComparison.Ordinal))
        {
            throw new ProtocolException("endpointHost must not contain an IPv6 scope.");
        }

        // IP literals return here. Only non-IP hosts go on to the hostname rules below.
        if (IPAddress.TryParse(value, out var address))
        {
            if ((address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
                || address.ToString() != value)
            {
                throw new ProtocolException("endpointHost IP literal is not canonical and unscoped.");
            }

            return;
        }

        // The hostname must be lowercase ASCII, at most 253 characters, with no trailing dot. For
        // example, 'Example.com' fails the lowercase comparison.
        if (value.Length is < 1 or > 253
            || value.EndsWith(".", StringComparison.Ordinal)
            || value.Any(static c => c > 127)
            || value != value.ToLowerInvariant())
        {
            throw new ProtocolException("endpointHost is not a canonical hostname.");
        }

        try
        {
            // If GetAscii returns something different, the host was not already in ASCII form. The
            // ArgumentException it throws for malformed input is rethrown as a ProtocolException.
            if (Idn.GetAscii(value) != value)
            {
                throw new ProtocolException("endpointHost is not canonical IDNA ASCII.");
            }
        }
        catch (ArgumentException error)
        {
            throw new ProtocolException("endpointHost is not a valid hostname.", error);
        }

        // Each label must be 1–63 letters, digits or hyphens and must not start or end with a
        // hyphen. An empty label produced by '..' fails the length check.
        foreach (var label in value.Split('.'))
        {
            if (label.Length is < 1 or > 63
                || label[0] == '-'
                || label[^1] == '-'
                || label.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            {
                throw new ProtocolException("endpointHost is not a valid hostname.");
            }
        }
    }

    private static void ValidateHeader(string? value, string field)
    {
        RejectSyntax(value, field);
        // 21 characters is the longest valid form: two 10-digit uint32 values joined by '-', as in
        // 4294967295-4294967295.
        if (value!.Length is < 1 or > 21)
        {
            throw new ProtocolException(field + " is not a canonical uint32 or range.");
        }

        // Accepts one number or 'low-high' with low <= high. '5-10' passes. '10-5' and '05' fail,
        // '-5' fails on its empty first part, and '1-2-3' fails as three parts.
        var parts = value.Split('-');
        if (parts.Length is < 1 or > 2
            || !TryCanonicalUInt32(parts[0], out var low)
            || (parts.Length == 2 && (!TryCanonicalUInt32(parts[1], out var high) || low > high)))
        {
            throw new ProtocolException(field + " is not a canonical uint32 or range.");
        }
    }

    private static bool TryCanonicalUInt32(string value, out uint parsed)
    {
        parsed = 0;
        // Allows no leading zero except in '0' itself, and ASCII digits only. With
        // NumberStyles.None, uint.TryParse then rejects values above 4294967295, so '4294967296'
        // fails.
        return value.Length > 0
            && (value is "0" || value[0] != '0')
            && value.All(char.IsAsciiDigit)
            && uint.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out parsed);
    }

    private static void Range(int value, int minimum, int maximum, string field)
    {
        if (value < minimum || value > maximum)
        {
            throw new ProtocolException(field + " is outside the supported range.");
        }
    }

    private static void RejectSyntax(string? value, string field)
    {
        // This doubles as the null-and-empty check for every field it screens, and its callers
        // rely on it before dereferencing the value.
        if (string.IsNullOrEmpty(value)
            || value.Any(static c => c is '\0' or '\r' or '\n' or '[' or ']' or '{' or '}' or ';' or '=' or '/' or '\\'))
        {
            throw new ProtocolException(field + " contains forbidden configuration syntax.");
        }
    }
}

using System.Buffers.Binary;
using System.Text;

namespace RenleBex.Core.Transport;

public static class TransportProfileCanonicalEncoding
{
    /// <summary>
    /// Written first as a domain separator, so these bytes differ from any other structure that
    /// lays out the same fields.
    /// </summary>
    private const string Domain = "RenleBex.TransportProfileEnvelope.v1";

    public static byte[] Encode(SignedTransportProfileEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(envelope.Profile);
        // Validation takes the profile's own IssuedAt as its reference time instead of the current
        // clock, and it runs before any bytes are written.
        TransportProfileValidation.Validate(envelope.Profile, envelope.Profile.IssuedAt);

        using var stream = new MemoryStream();
        WriteString(stream, Domain);
        WriteInt32(stream, envelope.EnvelopeVersion);
        WriteString(stream, envelope.KeyId);
        WriteString(stream, envelope.Algorithm);
        var profile = envelope.Profile;
        WriteInt32(stream, profile.SchemaVersion);
        WriteString(stream, profile.ProfileId);
        WriteInt64(stream, profile.Revision);
        // Ticks of the UTC instant, so two DateTimeOffset values for the same moment with
        // different offsets encode identically.
        WriteInt64(stream, profile.IssuedAt.UtcDateTime.Ticks);
        WriteInt64(stream, profile.ExpiresAt.UtcDateTime.Ticks);
        WriteInt64(stream, profile.OwnerUserId);
        WriteInt64(stream, profile.DeviceId);
        WriteString(stream, profile.DevicePublicKey);
        // This is an ordinal, case-sensitive match: only exactly "windows" gives 0, while
        // "Windows" or any other value gives 1.
        WriteInt32(stream, profile.Platform == "windows" ? 0 : 1);
        WriteString(stream, profile.ServerId);
        WriteInt32(stream, profile.FallbackMode == "awg_only" ? 0 : 1);
        WriteStrings(stream, profile.EndpointIpv4Allowlist);
        var awg = profile.Awg;
        WriteString(stream, awg.EndpointIpv4);
        WriteInt32(stream, awg.EndpointPort);
        WriteString(stream, awg.AssignedIpv4);
        WriteStrings(stream, awg.AllowedIps);
        WriteStrings(stream, awg.Dns);
        WriteInt32(stream, awg.Mtu);
        WriteString(stream, awg.ServerPublicKey);
        var obs = awg.Obfuscation;
        WriteInt32(stream, obs.Jc);
        WriteInt32(stream, obs.Jmin);
        WriteInt32(stream, obs.Jmax);
        WriteInt32(stream, obs.S1);
        WriteInt32(stream, obs.S2);
        WriteInt32(stream, obs.S3);
        WriteInt32(stream, obs.S4);
        WriteString(stream, obs.H1);
        WriteString(stream, obs.H2);
        WriteString(stream, obs.H3);
        WriteString(stream, obs.H4);
        // The presence flag keeps an absent Reality block, written as just 00 00 00 00, distinct
        // from a present one whose fields follow.
        WriteInt32(stream, profile.Reality is null ? 0 : 1);
        if (profile.Reality is { } reality)
        {
            WriteString(stream, reality.EndpointIpv4);
            WriteInt32(stream, reality.EndpointPort);
            WriteString(stream, reality.UserId);
            WriteString(stream, reality.PublicKey);
            WriteString(stream, reality.ShortId);
            WriteString(stream, reality.ServerName);
            WriteString(stream, reality.Fingerprint);
            WriteString(stream, reality.Flow);
            WriteString(stream, reality.Network);
            WriteString(stream, reality.Encryption);
            WriteString(stream, reality.Security);
        }

        return stream.ToArray();
    }

    internal static void WriteBytes(Stream stream, ReadOnlySpan<byte> value)
    {
        if (value.Length > int.MaxValue)
        {
            throw new ArgumentException("Canonical field is too large.");
        }

        // For example, "ab" becomes 00 00 00 02 61 62. The length prefix stops bytes from one
        // field being read as part of the next.
        WriteInt32(stream, value.Length);
        stream.Write(value);
    }

    private static void WriteStrings(Stream stream, System.Collections.Immutable.ImmutableArray<string> values)
    {
        // An empty list writes only the zero count.
        WriteInt32(stream, values.Length);
        foreach (var value in values)
        {
            WriteString(stream, value);
        }
    }

    private static void WriteString(Stream stream, string value)
    {
        // A null string makes the whole Encode call throw. Reality is the only part that may be
        // absent.
        ArgumentNullException.ThrowIfNull(value);
        WriteBytes(stream, Encoding.UTF8.GetBytes(value));
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];
        // Big-endian order keeps the output independent of the machine's byte order; for example,
        // 443 becomes 00 00 01 BB.
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        stream.Write(buffer);
    }
}

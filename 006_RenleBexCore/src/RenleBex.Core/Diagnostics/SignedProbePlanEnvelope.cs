/*
 * Serializes every envelope field except the signature into a fixed binary layout. A domain string
 * comes first, then envelope and plan fields in a set order. Each integer is big-endian, and each
 * string is a 4-byte length followed by its UTF-8 bytes. Reordering or resizing any field changes
 * every output.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RenleBex.Core.Diagnostics;

public sealed record SignedProbePlanEnvelope(
    int EnvelopeVersion,
    string KeyId,
    string Algorithm,
    ProbePlan Plan,
    string SignatureBase64);

public static class ProbePlanCanonicalEncoding
{
    /// <summary>
    /// Written first, so these bytes cannot match an encoding that starts with a different tag.
    /// </summary>
    private const string Domain = "RenleBex.ProbePlanEnvelope.v1";

    public static byte[] Encode(SignedProbePlanEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(envelope.Plan);
        using var stream = new MemoryStream();
        WriteString(stream, Domain);
        WriteInt32(stream, envelope.EnvelopeVersion);
        WriteString(stream, envelope.KeyId);
        WriteString(stream, envelope.Algorithm);
        WriteInt32(stream, envelope.Plan.SchemaVersion);
        WriteInt32(stream, envelope.Plan.Revision);
        // Converting to UTC ticks makes equal instants with different offsets encode identically.
        WriteInt64(stream, envelope.Plan.IssuedAt.UtcDateTime.Ticks);
        WriteInt64(stream, envelope.Plan.ExpiresAt.UtcDateTime.Ticks);
        WriteInt32(stream, envelope.Plan.SampleCount);
        WriteInt64(stream, envelope.Plan.PerSampleTimeout.Ticks);
        WriteInt32(stream, envelope.Plan.Targets.Length);
        foreach (var target in envelope.Plan.Targets)
        {
            WriteString(stream, target.Id);
            WriteString(stream, target.Host);
            WriteInt32(stream, target.Port);
            WriteInt32(stream, (int)target.Protocol);
            WriteInt32(stream, (int)target.AddressFamily);
            // ServerId is included only from schema 2 on, so version-1 plans encode without it.
            if (envelope.Plan.SchemaVersion >= 2)
                WriteString(stream, target.ServerId);
        }
        return stream.ToArray();
    }

    private static void WriteString(Stream stream, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The prefix counts UTF-8 bytes, not characters, so "é" writes 00 00 00 02 then two bytes.
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        stream.Write(bytes);
    }
}

/*
 * Reads and writes length-prefixed frames on a stream: a 4-byte little-endian unsigned length
 * followed by exactly that many payload bytes. The request and response wrappers differ only in
 * the maximum length they pass, which comes from ProtocolCodec. Reading fills the header and then
 * the payload in a loop, so a read that returns only part of the data is continued rather than
 * treated as a frame boundary. Only a zero-byte read before the buffer is full ends the frame with
 * an error.
 */
using System.Buffers.Binary;
using System.IO;

namespace RenleBex.Privileged.Protocol;

public static class ProtocolFraming
{
    public static ValueTask<byte[]> ReadRequestFrameAsync(Stream stream, CancellationToken cancellationToken)
        => ReadFrameAsync(stream, ProtocolCodec.RequestMaxBytes, cancellationToken);

    public static ValueTask<byte[]> ReadResponseFrameAsync(Stream stream, CancellationToken cancellationToken)
        => ReadFrameAsync(stream, ProtocolCodec.ResponseMaxBytes, cancellationToken);

    public static ValueTask WriteRequestFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
        => WriteFrameAsync(stream, payload, ProtocolCodec.RequestMaxBytes, cancellationToken);

    public static ValueTask WriteResponseFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
        => WriteFrameAsync(stream, payload, ProtocolCodec.ResponseMaxBytes, cancellationToken);

    private static async ValueTask<byte[]> ReadFrameAsync(
        Stream stream,
        int maximumLength,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        cancellationToken.ThrowIfCancellationRequested();

        var header = new byte[sizeof(uint)];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a corrupt header cannot force a
        // huge allocation. Comparing as uint also rejects values above int.MaxValue, which keeps
        // the cast below in range. For example, header bytes 10 00 00 00 read as length 16.
        if (length == 0 || length > maximumLength)
        {
            throw new ProtocolException("Frame length is invalid.");
        }

        var payload = new byte[(int)length];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    private static async ValueTask WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        int maximumLength,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        cancellationToken.ThrowIfCancellationRequested();

        // Uses the same bounds as the reader, so every frame written here passes the reader's
        // length check for the same limit.
        if (payload.Length == 0 || payload.Length > maximumLength)
        {
            throw new ProtocolException("Frame length is invalid.");
        }

        var header = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(header, checked((uint)payload.Length));
        // Header and payload are two separate writes with no flush in between or after. The caller
        // owns flushing and must not interleave other writes on the stream between them.
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask ReadExactlyAsync(Stream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            // A zero-byte read means the stream has ended. Throwing here separates a truncated
            // frame from one that is still arriving in pieces.
            if (read == 0)
            {
                throw new EndOfStreamException("Frame ended before the declared length was read.");
            }

            offset += read;
        }
    }
}

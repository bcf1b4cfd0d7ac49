/*
 * Builds canonical request fixtures and checks how strict the privileged protocol is.
 * ProtocolCodec accepts one exact JSON shape and raises ProtocolException for any deviation or
 * invalid UTF-8. Responses whose version, id, success flag, status, error code or operation
 * disagree are refused at serialization. ProtocolValidators rejects non-canonical connect fields,
 * and ProtocolFraming bounds frame lengths. VerifiedTransportProfileRequestMapper turns a verified
 * profile into a ConnectPayload that the codec round-trips. Request, SuccessStatus,
 * AssertSameRequest and the fixtures are shared with PrivilegedServiceClientTests.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;

namespace RenleBex.Tests.Privileged;

public sealed class ProtocolTests
{
    /// <summary>
    /// Two 32-byte keys built from different consecutive byte ranges, so they are distinct and each
    /// has the length a key field needs.
    /// </summary>
    internal static readonly string KeyA = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    internal static readonly string KeyB = Convert.ToBase64String(Enumerable.Range(100, 32).Select(i => (byte)i).ToArray());
    /// <summary>
    /// The fixtures carry this string as the signed envelope JSON.
    /// </summary>
    internal const string Envelope = "{\"envelope_version\":1,\"signature_base64\":\"c2ln\"}";

    /// <summary>
    /// Baseline connect payload that passes validation; the tests below change one field at a time.
    /// </summary>
    internal static ConnectPayload Connect() => new(KeyA, KeyB, "10.8.0.2", ["1.1.1.1", "2606:4700:4700::1111"], "vpn.example.com", 51820,
        ["0.0.0.0/0", "::/0"], 4, 40, 70, 0, 0, 0, 0, "1", "2", "3-9", "4294967295");

    /// <summary>
    /// Maps each operation to its payload type. Any operation not listed, including
    /// ConnectTransportProfile, gets a ConnectTransportProfilePayload.
    /// </summary>
    internal static PrivilegedRequest Request(PrivilegedOperation operation, Guid? id = null) => new(1, id ?? Guid.NewGuid(), operation, operation switch
    {
        PrivilegedOperation.Connect => Connect(),
        PrivilegedOperation.Disconnect => new DisconnectPayload(),
        PrivilegedOperation.Status => new StatusPayload(),
        PrivilegedOperation.Reconcile => new ReconcilePayload(),
        PrivilegedOperation.ConnectReality => new RealityConnectPayload(Envelope),
        PrivilegedOperation.DisconnectReality => new RealityDisconnectPayload(),
        PrivilegedOperation.RealityStatus => new RealityStatusPayload(),
        _ => new ConnectTransportProfilePayload(KeyA, Envelope),
    });

    /// <summary>
    /// The status a successful response must carry for each operation. Any operation not listed
    /// expects Running.
    /// </summary>
    internal static PrivilegedStatus SuccessStatus(PrivilegedOperation operation) => operation switch
    {
        PrivilegedOperation.Connect or PrivilegedOperation.ConnectReality or PrivilegedOperation.ConnectTransportProfile => PrivilegedStatus.Connected,
        PrivilegedOperation.Disconnect or PrivilegedOperation.DisconnectReality => PrivilegedStatus.Disconnected,
        PrivilegedOperation.Reconcile => PrivilegedStatus.Clean,
        _ => PrivilegedStatus.Running,
    };

    /// <summary>
    /// The two collection fields are compared element by element and then set to default. Record
    /// equality then checks the remaining fields without depending on how the collections compare.
    /// </summary>
    internal static void AssertSameRequest(PrivilegedRequest expected, PrivilegedRequest actual)
    {
        Assert.Equal((expected.Version, expected.RequestId, expected.Operation), (actual.Version, actual.RequestId, actual.Operation));
        if (expected.Payload is ConnectPayload connect)
        {
            var decoded = Assert.IsType<ConnectPayload>(actual.Payload);
            Assert.Equal<string>(connect.Dns, decoded.Dns);
            Assert.Equal<string>(connect.AllowedIps, decoded.AllowedIps);
            Assert.Equal(connect with { Dns = default, AllowedIps = default }, decoded with { Dns = default, AllowedIps = default });
        }
        else Assert.Equal(expected.Payload, actual.Payload);
    }

    /// <summary>
    /// Valid is the one request the codec must accept; each theory case replaces a single substring
    /// of it.
    /// </summary>
    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e", Valid = $"{{\"version\":1,\"requestId\":\"{Id}\",\"operation\":\"Status\",\"status\":{{}}}}";

    /// <summary>
    /// Cases cover an extra or duplicate property, a comment, a trailing comma or trailing content,
    /// a non-integer or unsupported version, an upper-case or empty GUID, a payload property that
    /// does not match the operation, an extra or missing payload, an unknown operation, a lone
    /// surrogate escape, and a payload lacking a field.
    /// </summary>
    [Theory]
    [InlineData("\"status\":{}", "\"status\":{},\"extra\":1")]
    [InlineData("\"version\":1", "\"version\":1,\"version\":1")]
    [InlineData("\"version\":1,", "\"version\":1,/*c*/")]
    [InlineData("{}}", "{},}")]
    [InlineData("{}}", "{}} {}")]
    [InlineData("\"version\":1", "\"version\":1.0")]
    [InlineData("\"version\":1", "\"version\":2")]
    [InlineData("0f8fad5b", "0F8FAD5B")]
    [InlineData(Id, "00000000-0000-0000-0000-000000000000")]
    [InlineData("\"status\":{}", "\"disconnect\":{}")]
    [InlineData("\"status\":{}", "\"status\":{},\"reconcile\":{}")]
    [InlineData("\"status\":{}", "\"status\":{\"a\":1}")]
    [InlineData(",\"status\":{}", "")]
    [InlineData("\"Status\"", "\"Shutdown\"")]
    [InlineData("\"Status\",\"status\":{}", "\"ConnectReality\",\"connectReality\":{\"signedEnvelopeJson\":\"\\ud800\"}")]
    [InlineData("\"Status\",\"status\":{}", "\"ConnectTransportProfile\",\"connectTransportProfile\":{\"signedEnvelopeJson\":\"x\"}")]
    public void DeserializeRequest_RejectsNonStrictJsonWithProtocolException(string valid, string invalid)
    {
        // Parsing Valid first shows that each rejection comes from the replacement alone.
        Assert.Equal(PrivilegedOperation.Status, ProtocolCodec.DeserializeRequest(Encoding.UTF8.GetBytes(Valid)).Operation);
        Assert.Throws<ProtocolException>(() => ProtocolCodec.DeserializeRequest(Encoding.UTF8.GetBytes(Valid.Replace(valid, invalid))));
    }

    [Fact]
    public void InvalidUtf8_RaisesProtocolException_ForRequestAndResponse()
    {
        byte[] request = Encoding.UTF8.GetBytes($"{{\"version\":1,\"requestId\":\"{Id}\",\"operation\":\"ConnectReality\",\"connectReality\":{{\"signedEnvelopeJson\":\"ab\"}}}}");
        // Searching from ten bytes before the end finds the a of the value ab. Replacing it with
        // 0xC3, a two-byte lead byte followed by b, which is not a continuation byte, makes the
        // UTF-8 invalid.
        request[Array.IndexOf(request, (byte)'a', request.Length - 10)] = 0xC3;
        var error = Assert.Throws<ProtocolException>(() => ProtocolCodec.DeserializeRequest(request));
        Assert.Equal("Request is not strict valid UTF-8 JSON.", error.Message);

        byte[] response = Encoding.UTF8.GetBytes($"{{\"version\":1,\"requestId\":\"{Id}\",\"operation\":\"Status\",\"success\":true,\"status\":\"Runnin?\",\"errorCode\":\"None\"}}");
        // The byte 0xFF never occurs in valid UTF-8.
        response[Array.IndexOf(response, (byte)'?')] = 0xFF;
        Assert.Equal("Response is not strict valid UTF-8 JSON.", Assert.Throws<ProtocolException>(() => ProtocolCodec.DeserializeResponse(response)).Message);
    }

    [Fact]
    public void Responses_WhoseSuccessStatusErrorOrOperationContradict_AreRejected()
    {
        var id = Guid.NewGuid();
        // Contradictions include success with an error code, a Running status on failure, Error on
        // success, Connected for Reconcile, Disconnected for a successful Connect, version 2, and
        // an empty request id.
        PrivilegedResponse[] invalid =
        [
            new(1, id, PrivilegedOperation.Status, true, PrivilegedStatus.Running, PrivilegedErrorCode.Busy),
            new(1, id, PrivilegedOperation.Status, false, PrivilegedStatus.Running, PrivilegedErrorCode.Busy),
            new(1, id, PrivilegedOperation.Status, true, PrivilegedStatus.Error, PrivilegedErrorCode.None),
            new(1, id, PrivilegedOperation.Connect, false, PrivilegedStatus.NotReady, PrivilegedErrorCode.Busy),
            new(1, id, PrivilegedOperation.Connect, false, PrivilegedStatus.CleanupFailed, PrivilegedErrorCode.InternalFailure),
            new(1, id, PrivilegedOperation.Reconcile, true, PrivilegedStatus.Connected, PrivilegedErrorCode.None),
            new(1, id, PrivilegedOperation.Connect, true, PrivilegedStatus.Disconnected, PrivilegedErrorCode.None),
            new(2, id, PrivilegedOperation.Status, true, PrivilegedStatus.Running, PrivilegedErrorCode.None),
            new(1, Guid.Empty, PrivilegedOperation.Status, true, PrivilegedStatus.Running, PrivilegedErrorCode.None),
        ];
        foreach (var response in invalid) Assert.Throws<ProtocolException>(() => ProtocolCodec.SerializeResponse(response));
        var failed = new PrivilegedResponse(1, id, PrivilegedOperation.ConnectReality, false, PrivilegedStatus.NotReady, PrivilegedErrorCode.RealityUnavailable);
        // A consistent failure response round-trips unchanged.
        Assert.Equal(failed, ProtocolCodec.DeserializeResponse(ProtocolCodec.SerializeResponse(failed)));
    }

    [Fact]
    public void ConnectPayloadValidation_RejectsEachNonCanonicalField()
    {
        var valid = Connect();
        // An IPv6 endpoint host, an H1 of 0 and a single DNS server are all accepted.
        ProtocolValidators.Validate(valid with { EndpointHost = "2001:db8::1", H1 = "0", Dns = ["9.9.9.9"] });
        // Covers an altered final base64 character, a short key, a leading-zero octet, IPv6 in the
        // IPv4 field, three DNS servers, a zone suffix, an upper-case host, a leading hyphen, a
        // semicolon, port 0, reordered AllowedIps, Jc 129, Jmin above Jmax, a leading-zero H2, and
        // a descending H3 range.
        ConnectPayload[] invalid =
        [
            valid with { PrivateKeyBase64 = KeyA[..42] + "B=" },
            valid with { ServerPublicKeyBase64 = "short" },
            valid with { AssignedIpv4 = "010.8.0.2" },
            valid with { AssignedIpv4 = "fd00::2" },
            valid with { Dns = ["1.1.1.1", "8.8.8.8", "9.9.9.9"] },
            valid with { Dns = ["fe80::1%3"] },
            valid with { EndpointHost = "VPN.example.com" },
            valid with { EndpointHost = "-vpn.example.com" },
            valid with { EndpointHost = "vpn;example.com" },
            valid with { EndpointPort = 0 },
            valid with { AllowedIps = ["::/0", "0.0.0.0/0"] },
            valid with { Jc = 129 },
            valid with { Jmin = 80, Jmax = 70 },
            valid with { H2 = "02" },
            valid with { H3 = "9-3" },
        ];
        foreach (var payload in invalid) Assert.Throws<ProtocolException>(() => ProtocolValidators.Validate(payload));
        Assert.Throws<ProtocolException>(() => ProtocolValidators.Validate(new RealityConnectPayload(" ")));
        Assert.Throws<ProtocolException>(() => ProtocolValidators.Validate(new RealityConnectPayload(new string('x', 32769))));
        // A transport-profile payload with a malformed key is refused.
        Assert.Throws<ProtocolException>(() => ProtocolValidators.Validate(new ConnectTransportProfilePayload("key", Envelope)));
        // The payload type must match the operation.
        Assert.Throws<ProtocolException>(() => ProtocolValidators.Validate(new PrivilegedRequest(1, Guid.NewGuid(), PrivilegedOperation.Connect, new StatusPayload())));
        // Each of the 8000 quotes is written as a two-character escape, so the JSON exceeds 16000
        // bytes. SerializeRequest raises ProtocolException for it.
        Assert.Throws<ProtocolException>(() => ProtocolCodec.SerializeRequest(new PrivilegedRequest(1, Guid.NewGuid(), PrivilegedOperation.ConnectReality, new RealityConnectPayload(new string('"', 8000)))));
    }

    [Fact]
    public async Task Framing_RejectsEmptyOversizedAndTruncatedFrames()
    {
        // Writes a 4-byte little-endian length prefix followed by body zero bytes, so the declared
        // length and the actual body can differ.
        static MemoryStream Frame(uint length, int body) { var bytes = new byte[4 + body]; BinaryPrimitives.WriteUInt32LittleEndian(bytes, length); return new MemoryStream(bytes); }
        await Assert.ThrowsAsync<ProtocolException>(async () => await ProtocolFraming.ReadRequestFrameAsync(Frame(0, 0), default));
        await Assert.ThrowsAsync<ProtocolException>(async () => await ProtocolFraming.ReadRequestFrameAsync(Frame(ProtocolCodec.RequestMaxBytes + 1, 0), default));
        await Assert.ThrowsAsync<ProtocolException>(async () => await ProtocolFraming.ReadResponseFrameAsync(Frame(ProtocolCodec.ResponseMaxBytes + 1, 0), default));
        // Declaring 10 bytes but supplying 9 is a truncated stream, reported as
        // EndOfStreamException rather than ProtocolException.
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await ProtocolFraming.ReadRequestFrameAsync(Frame(10, 9), default));
        // A frame of exactly RequestMaxBytes is accepted; one byte more is rejected above.
        Assert.Equal(ProtocolCodec.RequestMaxBytes, (await ProtocolFraming.ReadRequestFrameAsync(Frame(ProtocolCodec.RequestMaxBytes, ProtocolCodec.RequestMaxBytes), default)).Length);
        // Writing also refuses an empty body or an oversized one.
        await Assert.ThrowsAsync<ProtocolException>(async () => await ProtocolFraming.WriteRequestFrameAsync(new MemoryStream(), Array.Empty<byte>(), default));
        await Assert.ThrowsAsync<ProtocolException>(async () => await ProtocolFraming.WriteResponseFrameAsync(new MemoryStream(), new byte[ProtocolCodec.ResponseMaxBytes + 1], default));
    }

    /// <summary>
    /// Builds a verified profile that varies only in its AllowedIps.
    /// </summary>
    private static VerifiedRealityTransportProfile Profile(ImmutableArray<string> allowedIps) => new(7, "server-1",
        new AwgTransportProfile("203.0.113.10", 51820, "10.8.0.2", allowedIps, ["1.1.1.1"], 1280, KeyB,
            new AwgObfuscationProfile(4, 40, 70, 1, 2, 3, 4, "11", "12", "13", "14-20")),
        new RealityTransportProfile("203.0.113.10", 443, "user", "pub", "ab", "www.example.com", "chrome", "xtls-rprx-vision", "tcp", "none", "reality"),
        new string('a', 64));

    [Fact]
    public void Mapper_MapsVerifiedProfileToAPayloadTheCodecCarries_AndRejectsOffPolicyProfiles()
    {
        var profile = Profile(["0.0.0.0/0", "::/0"]);
        var awg = VerifiedTransportProfileRequestMapper.MapAwg(profile, KeyA);
        Assert.Equal((KeyA, KeyB, "10.8.0.2", "203.0.113.10", 51820, 4, 40, 70, 3, "14-20"),
            (awg.PrivateKeyBase64, awg.ServerPublicKeyBase64, awg.AssignedIpv4, awg.EndpointHost, awg.EndpointPort, awg.Jc, awg.Jmin, awg.Jmax, awg.S3, awg.H4));
        var request = new PrivilegedRequest(1, Guid.NewGuid(), PrivilegedOperation.Connect, awg);
        AssertSameRequest(request, ProtocolCodec.DeserializeRequest(ProtocolCodec.SerializeRequest(request)));
        Assert.Throws<ProtocolException>(() => VerifiedTransportProfileRequestMapper.MapAwg(Profile(["0.0.0.0/0"]), KeyA));
        Assert.Throws<ProtocolException>(() => VerifiedTransportProfileRequestMapper.MapAwg(profile, "not-a-key"));
    }
}

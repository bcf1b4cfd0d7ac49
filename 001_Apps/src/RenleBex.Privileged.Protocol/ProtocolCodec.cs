/*
 * Converts privileged requests and responses to and from compact UTF-8 JSON under strict rules. On
 * the write side, the value is validated first, written through a Utf8JsonWriter into a growable
 * buffer, and the byte count is checked against the limit before the bytes are copied out. On the
 * read side, a forward-only Utf8JsonReader walks the root object one property at a time. Each
 * property name is recorded in a set so duplicates fail, and each value goes through a typed
 * reader helper. The parse fails on unknown fields, missing fields and anything after the root
 * object, and the assembled object is validated again before it is returned. Every failure the
 * decoders detect, or map from the JSON reader's own errors, surfaces as a ProtocolException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
namespace RenleBex.Privileged.Protocol;
// JSON codec for privileged requests and responses.
public static class ProtocolCodec {
    /// <summary>
    /// Version is the only accepted envelope version. The byte limits work out to 16384 for
    /// requests and 8192 for responses. Depth 4 allows the root object, a payload object and a
    /// string array inside it, with one level to spare.
    /// </summary>
    public const int Version = 1, RequestMaxBytes = 16 * 1024, ResponseMaxBytes = 8 * 1024, JsonMaxDepth = 4;
    /// <summary>
    /// Validation runs before any bytes are written, so an invalid request never reaches the wire.
    /// </summary>
    public static byte[] SerializeRequest(PrivilegedRequest request) {
        ProtocolValidators.Validate(request);
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (System.Text.Json.Utf8JsonWriter writer = new(buffer)) WriteRequest(writer, request);
        // The size is only known after writing, so the limit is checked on the finished buffer. A
        // request that encodes to 16385 bytes throws here, so the writer never produces something
        // DeserializeRequest would refuse.
        if (buffer.WrittenCount > RequestMaxBytes) throw new ProtocolException("Request exceeds the byte limit.");
        return buffer.WrittenSpan.ToArray();
    }
    public static PrivilegedRequest DeserializeRequest(ReadOnlySpan<byte> json) {
        // Empty input and anything over 16384 bytes are rejected before the reader is created.
        if (json.Length is < 1 or > RequestMaxBytes) throw new ProtocolException("Request length is invalid.");
        try {
            var reader = NewReader(json);
            RequireRead(ref reader, System.Text.Json.JsonTokenType.StartObject);
            // Each field starts as null, so "not seen yet" can be told apart from a real value
            // when required fields are checked after the loop.
            int? version = null; Guid? requestId = null; PrivilegedOperation? operation = null;
            // payloadName records which payload key was used, so it can be matched against the
            // operation once both are known.
            IPrivilegedPayload? payload = null; string? payloadName = null; HashSet<string> seen = new(StringComparer.Ordinal);
            // Each pass starts on a PropertyName token. ReadUniqueProperty moves onto the value,
            // and each Read helper leaves the reader on the value's last token (EndObject for
            // payload objects), so the next Read lands on the next property or on the root
            // EndObject.
            while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject) {
                var name = ReadUniqueProperty(ref reader, seen);
                switch (name) {
                case "version": version = ReadInt32(ref reader); break;
                case "requestId": requestId = ReadGuid(ref reader); break;
                case "operation": operation = ReadOperation(ref reader); break;
                // The payload is parsed before SetPayload runs, because arguments are evaluated in
                // order. A second, different payload key such as "connect" alongside "status"
                // still fails inside SetPayload. A repeated key fails earlier, in
                // ReadUniqueProperty.
                case "connect": payload = SetPayload(payload, ref payloadName, name, ReadConnect(ref reader)); break;
                case "disconnect": payload = SetPayload(payload, ref payloadName, name, ReadEmpty<DisconnectPayload>(ref reader)); break;
                case "status": payload = SetPayload(payload, ref payloadName, name, ReadEmpty<StatusPayload>(ref reader)); break;
                case "reconcile": payload = SetPayload(payload, ref payloadName, name, ReadEmpty<ReconcilePayload>(ref reader)); break;
                case "connectReality": payload = SetPayload(payload, ref payloadName, name, ReadRealityConnect(ref reader)); break;
                case "disconnectReality": payload = SetPayload(payload, ref payloadName, name, ReadEmpty<RealityDisconnectPayload>(ref reader)); break;
                case "realityStatus": payload = SetPayload(payload, ref payloadName, name, ReadEmpty<RealityStatusPayload>(ref reader)); break;
                case "connectTransportProfile": payload = SetPayload(payload, ref payloadName, name, ReadTransportProfileConnect(ref reader)); break;
                default: throw new ProtocolException("Request contains an unknown field.");
                }
            }
            // This catches a loop that ended without reaching the root EndObject. It also rejects
            // the input if the reader can still produce a token after the root object.
            if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || reader.Read()) throw new ProtocolException("Request contains trailing JSON.");
            // All four envelope parts are required, and the order they appeared in does not
            // matter.
            if (version is null || requestId is null || operation is null || payload is null) throw new ProtocolException("Request is missing a required field.");
            // The payload key must be the one PayloadName gives for the operation. For example,
            // operation "Disconnect" carrying a "connect" object fails here even though both parse
            // on their own.
            if (payloadName is not null && !string.Equals(payloadName, PayloadName(operation.Value), StringComparison.Ordinal)) {
                throw new ProtocolException("Operation payload does not match operation.");
            }
            PrivilegedRequest request = new(version.Value, requestId.Value, operation.Value, payload);
            // Field-level rules live in ProtocolValidators and are applied to decoded requests the
            // same way as in SerializeRequest.
            ProtocolValidators.Validate(request);
            return request;
        } catch (ProtocolException) {
            throw;
        } catch (System.Text.Json.JsonException exception) {
            throw new ProtocolException("Request is not strict valid UTF-8 JSON.", exception);
        } catch (Exception exception) when (exception is System.Text.DecoderFallbackException or InvalidOperationException) {
            throw new ProtocolException("Request is not strict valid UTF-8 JSON.", exception);
        }
    }

    /// <summary>
    /// The consistency rules are enforced before writing, so a response whose success, status and
    /// errorCode disagree is never serialized.
    /// </summary>
    public static byte[] SerializeResponse(PrivilegedResponse response) {
        ValidateResponse(response);
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (System.Text.Json.Utf8JsonWriter writer = new(buffer)) {
            writer.WriteStartObject();
            writer.WriteNumber("version", response.Version); writer.WriteString("requestId", response.RequestId);
            // Enums are written by name through ToString, and the reader maps those exact,
            // case-sensitive names back. Renaming or adding an enum member needs the matching
            // switch below to change in step.
            writer.WriteString("operation", response.Operation.ToString()); writer.WriteBoolean("success", response.Success);
            writer.WriteString("status", response.Status.ToString()); writer.WriteString("errorCode", response.ErrorCode.ToString());
            writer.WriteEndObject();
        }
        // The response is checked against the same 8192-byte cap that DeserializeResponse enforces
        // on input.
        if (buffer.WrittenCount > ResponseMaxBytes) throw new ProtocolException("Response exceeds the byte limit.");
        return buffer.WrittenSpan.ToArray();
    }

    public static PrivilegedResponse DeserializeResponse(ReadOnlySpan<byte> json) {
        // The response parser mirrors the request parser but has a flat shape: six required scalar
        // fields and no payload object.
        if (json.Length is < 1 or > ResponseMaxBytes) throw new ProtocolException("Response length is invalid.");
        try {
            var reader = NewReader(json);
            RequireRead(ref reader, System.Text.Json.JsonTokenType.StartObject);
            int? version = null; Guid? requestId = null; PrivilegedOperation? operation = null; bool? success = null;
            PrivilegedStatus? status = null; PrivilegedErrorCode? errorCode = null;
            HashSet<string> seen = new(StringComparer.Ordinal);
            while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject) {
                switch (ReadUniqueProperty(ref reader, seen)) {
                case "version": version = ReadInt32(ref reader); break;
                case "requestId": requestId = ReadGuid(ref reader); break;
                case "operation": operation = ReadOperation(ref reader); break;
                case "success": success = ReadBoolean(ref reader); break;
                case "status": status = ReadStatus(ref reader); break;
                case "errorCode": errorCode = ReadErrorCode(ref reader); break;
                default: throw new ProtocolException("Response contains an unknown field.");
                }
            }
            // This check rejects a root object that did not close and anything after it, the same
            // as for requests.
            if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || reader.Read()) throw new ProtocolException("Response contains trailing JSON.");
            if (version is null || requestId is null || operation is null || success is null || status is null || errorCode is null) throw new ProtocolException("Response is missing a required field.");
            PrivilegedResponse response = new(version.Value, requestId.Value, operation.Value, success.Value, status.Value, errorCode.Value);
            // Decoded responses must pass the same consistency rules as outgoing ones, so a
            // contradictory reply from the other side is refused.
            ValidateResponse(response);
            return response;
        } catch (ProtocolException) {
            throw;
        } catch (System.Text.Json.JsonException exception) {
            throw new ProtocolException("Response is not strict valid UTF-8 JSON.", exception);
        } catch (Exception exception) when (exception is System.Text.DecoderFallbackException or InvalidOperationException) {
            throw new ProtocolException("Response is not strict valid UTF-8 JSON.", exception);
        }
    }

    /// <summary>
    /// The reader runs on the whole span as the final block, with comments and trailing commas
    /// disallowed. Going deeper than JsonMaxDepth makes the reader throw a JsonException, which the
    /// callers map to ProtocolException.
    /// </summary>
    private static System.Text.Json.Utf8JsonReader NewReader(ReadOnlySpan<byte> json) => new(json, new System.Text.Json.JsonReaderOptions {
        AllowTrailingCommas = false, CommentHandling = System.Text.Json.JsonCommentHandling.Disallow, MaxDepth = JsonMaxDepth });

    /// <summary>
    /// The payload property name comes from PayloadName(request.Operation), the same table the
    /// decoder checks against. Operations without a matching branch below write an empty object,
    /// which is exactly what ReadEmpty expects on the other side.
    /// </summary>
    private static void WriteRequest(System.Text.Json.Utf8JsonWriter writer, PrivilegedRequest request) {
        writer.WriteStartObject();
        writer.WriteNumber("version", request.Version); writer.WriteString("requestId", request.RequestId);
        writer.WriteString("operation", request.Operation.ToString());
        writer.WritePropertyName(PayloadName(request.Operation)); writer.WriteStartObject();
        if (request.Payload is ConnectPayload connect) {
            writer.WriteString("privateKeyBase64", connect.PrivateKeyBase64);
            writer.WriteString("serverPublicKeyBase64", connect.ServerPublicKeyBase64);
            writer.WriteString("assignedIpv4", connect.AssignedIpv4);
            // The array fields go through WriteStrings, so an empty list is written as [] rather
            // than being left out. The reader needs the property present.
            WriteStrings(writer, "dns", connect.Dns);
            writer.WriteString("endpointHost", connect.EndpointHost); writer.WriteNumber("endpointPort", connect.EndpointPort);
            WriteStrings(writer, "allowedIps", connect.AllowedIps);
            writer.WriteNumber("jc", connect.Jc); writer.WriteNumber("jmin", connect.Jmin); writer.WriteNumber("jmax", connect.Jmax);
            writer.WriteNumber("s1", connect.S1); writer.WriteNumber("s2", connect.S2);
            writer.WriteNumber("s3", connect.S3); writer.WriteNumber("s4", connect.S4);
            writer.WriteString("h1", connect.H1); writer.WriteString("h2", connect.H2);
            writer.WriteString("h3", connect.H3); writer.WriteString("h4", connect.H4);
        }
        else if (request.Payload is RealityConnectPayload reality) {
            writer.WriteString("signedEnvelopeJson", reality.SignedEnvelopeJson);
        }
        else if (request.Payload is ConnectTransportProfilePayload profile) {
            writer.WriteString("privateKeyBase64", profile.PrivateKeyBase64);
            writer.WriteString("signedEnvelopeJson", profile.SignedEnvelopeJson);
        }
        writer.WriteEndObject(); writer.WriteEndObject();
    }

    /// <summary>
    /// Every one of the 18 fields is required, in any order. The numbers must fit in int32 and the
    /// strings must be JSON strings, not null.
    /// </summary>
    private static ConnectPayload ReadConnect(ref System.Text.Json.Utf8JsonReader reader) {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.StartObject);
        string? privateKey = null, serverKey = null, ipv4 = null, host = null, h1 = null, h2 = null, h3 = null, h4 = null;
        // A default ImmutableArray marks a list that has not been seen. This keeps a missing "dns"
        // distinct from an empty "dns": [], which is accepted.
        ImmutableArray<string> dns = default; ImmutableArray<string> allowed = default;
        int? port = null, jc = null, jmin = null, jmax = null, s1 = null, s2 = null, s3 = null, s4 = null;
        HashSet<string> seen = new(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject) {
            switch (ReadUniqueProperty(ref reader, seen)) {
            case "privateKeyBase64": privateKey = ReadString(ref reader); break;
            case "serverPublicKeyBase64": serverKey = ReadString(ref reader); break;
            case "assignedIpv4": ipv4 = ReadString(ref reader); break;
            case "dns": dns = ReadStrings(ref reader); break;
            case "endpointHost": host = ReadString(ref reader); break;
            case "endpointPort": port = ReadInt32(ref reader); break;
            case "allowedIps": allowed = ReadStrings(ref reader); break;
            case "jc": jc = ReadInt32(ref reader); break;
            case "jmin": jmin = ReadInt32(ref reader); break;
            case "jmax": jmax = ReadInt32(ref reader); break;
            case "s1": s1 = ReadInt32(ref reader); break;
            case "s2": s2 = ReadInt32(ref reader); break;
            case "s3": s3 = ReadInt32(ref reader); break;
            case "s4": s4 = ReadInt32(ref reader); break;
            case "h1": h1 = ReadString(ref reader); break;
            case "h2": h2 = ReadString(ref reader); break;
            case "h3": h3 = ReadString(ref reader); break;
            case "h4": h4 = ReadString(ref reader); break;
            default: throw new ProtocolException("Connect payload contains an unknown field.");
            }
        }
        // The count of 18 distinct names, together with the unknown-field rejection above, means
        // every listed field appeared exactly once. The null and IsDefault checks then confirm
        // each value was assigned.
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || seen.Count != 18 || privateKey is null || serverKey is null ||
            ipv4 is null || dns.IsDefault || host is null || port is null || allowed.IsDefault || jc is null || jmin is null || jmax is null ||
            s1 is null || s2 is null || s3 is null || s4 is null || h1 is null || h2 is null || h3 is null || h4 is null) {
            throw new ProtocolException("Connect payload is missing a required field.");
        }
        return new ConnectPayload(privateKey, serverKey, ipv4, dns, host, port.Value, allowed, jc.Value, jmin.Value, jmax.Value,
            s1.Value, s2.Value, s3.Value, s4.Value, h1, h2, h3, h4);
    }

    /// <summary>
    /// The payload is exactly one string property, "signedEnvelopeJson". Its content is kept as raw
    /// text and is not parsed here.
    /// </summary>
    private static RealityConnectPayload ReadRealityConnect(ref System.Text.Json.Utf8JsonReader reader) {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.StartObject);
        string? envelope = null; HashSet<string> seen = new(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject) {
            if (ReadUniqueProperty(ref reader, seen) == "signedEnvelopeJson") envelope = ReadString(ref reader);
            else throw new ProtocolException("REALITY connect payload contains an unknown field.");
        }
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || seen.Count != 1 || envelope is null) {
            throw new ProtocolException("REALITY connect payload is missing a required field.");
        }
        return new RealityConnectPayload(envelope);
    }

    /// <summary>
    /// Both properties are required strings. seen.Count must be 2, so neither can be missing.
    /// </summary>
    private static ConnectTransportProfilePayload ReadTransportProfileConnect(ref System.Text.Json.Utf8JsonReader reader) {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.StartObject);
        string? privateKey = null, envelope = null; HashSet<string> seen = new(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject) {
            switch (ReadUniqueProperty(ref reader, seen)) {
            case "privateKeyBase64": privateKey = ReadString(ref reader); break;
            case "signedEnvelopeJson": envelope = ReadString(ref reader); break;
            default: throw new ProtocolException("Transport profile connect payload contains an unknown field.");
            }
        }
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || seen.Count != 2 || privateKey is null || envelope is null) {
            throw new ProtocolException("Transport profile connect payload is missing a required field.");
        }
        return new ConnectTransportProfilePayload(privateKey, envelope);
    }
    /// <summary>
    /// This serves every operation whose payload carries no data. The token right after StartObject
    /// must be EndObject, so even {"x":1} fails.
    /// </summary>
    private static T ReadEmpty<T>(ref System.Text.Json.Utf8JsonReader reader) where T : IPrivilegedPayload, new() {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.StartObject);
        if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.EndObject) throw new ProtocolException("Operation payload must be an empty object.");
        return new T();
    }

    /// <summary>
    /// Only the first payload key is accepted. payloadName is updated through ref so the caller can
    /// later compare it with the operation's expected key.
    /// </summary>
    private static IPrivilegedPayload SetPayload(IPrivilegedPayload? current, ref string? payloadName, string name, IPrivilegedPayload value) {
        if (current is not null) throw new ProtocolException("Request contains multiple operation payloads.");
        payloadName = name;
        return value;
    }

    /// <summary>
    /// Names are compared ordinally, so "version" and "Version" are different keys. The latter is
    /// then rejected as unknown by the caller's switch. On return, the reader sits on the first
    /// token of the value.
    /// </summary>
    private static string ReadUniqueProperty(ref System.Text.Json.Utf8JsonReader reader, HashSet<string> seen) {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.PropertyName);
        string name = reader.GetString()!; if (!seen.Add(name)) throw new ProtocolException("JSON contains a duplicate field.");
        if (!reader.Read()) throw new ProtocolException("JSON property has no value.");
        return name;
    }
    /// <summary>
    /// A null token fails the type check, so a string field can never come back as null.
    /// </summary>
    private static string ReadString(ref System.Text.Json.Utf8JsonReader reader) { RequireCurrent(ref reader, System.Text.Json.JsonTokenType.String); return reader.GetString()!; }
    /// <summary>
    /// TryGetInt32 fails for values that do not fit or are not integers. For example, 2147483648
    /// and 1.5 are both rejected.
    /// </summary>
    private static int ReadInt32(ref System.Text.Json.Utf8JsonReader reader) { RequireCurrent(ref reader, System.Text.Json.JsonTokenType.Number); if (!reader.TryGetInt32(out int value)) throw new ProtocolException("JSON number must be an int32."); return value; }
    private static long ReadInt64(ref System.Text.Json.Utf8JsonReader reader) { RequireCurrent(ref reader, System.Text.Json.JsonTokenType.Number); if (!reader.TryGetInt64(out long value)) throw new ProtocolException("JSON number must be an int64."); return value; }
    /// <summary>
    /// The token type is tested directly. Strings such as "true" and numbers such as 1 fall through
    /// to the exception.
    /// </summary>
    private static bool ReadBoolean(ref System.Text.Json.Utf8JsonReader reader) {
        if (reader.TokenType == System.Text.Json.JsonTokenType.True) return true; if (reader.TokenType == System.Text.Json.JsonTokenType.False) return false;
        throw new ProtocolException("JSON value must be a boolean.");
    }
    /// <summary>
    /// The text must be 36 characters in "D" form and must round-trip exactly. Guid formats "D" in
    /// lowercase, so "A0B1…" with uppercase hex parses but then fails the comparison, while the
    /// all-lowercase form passes.
    /// </summary>
    private static Guid ReadGuid(ref System.Text.Json.Utf8JsonReader reader) {
        string text = ReadString(ref reader); if (text.Length != 36 || !Guid.TryParseExact(text, "D", out Guid value) || value.ToString("D") != text)
            throw new ProtocolException("requestId must be a canonical UUID."); return value;
    }
    /// <summary>
    /// Names must match exactly, including case. They are the same strings the writer produces with
    /// ToString.
    /// </summary>
    private static PrivilegedOperation ReadOperation(ref System.Text.Json.Utf8JsonReader reader) => ReadString(ref reader) switch {
        "Connect" => PrivilegedOperation.Connect, "Disconnect" => PrivilegedOperation.Disconnect,
        "Status" => PrivilegedOperation.Status, "Reconcile" => PrivilegedOperation.Reconcile,
        "ConnectReality" => PrivilegedOperation.ConnectReality,
        "DisconnectReality" => PrivilegedOperation.DisconnectReality,
        "RealityStatus" => PrivilegedOperation.RealityStatus,
        "ConnectTransportProfile" => PrivilegedOperation.ConnectTransportProfile,
        _ => throw new ProtocolException("Unsupported operation.")
    };
    /// <summary>
    /// Each accepted spelling maps to one PrivilegedStatus member. Any other string, or a
    /// differently cased one, is refused.
    /// </summary>
    private static PrivilegedStatus ReadStatus(ref System.Text.Json.Utf8JsonReader reader) => ReadString(ref reader) switch {
        "NotReady" => PrivilegedStatus.NotReady, "Clean" => PrivilegedStatus.Clean, "Disconnected" => PrivilegedStatus.Disconnected,
        "Installing" => PrivilegedStatus.Installing, "Connecting" => PrivilegedStatus.Connecting, "Running" => PrivilegedStatus.Running,
        "Connected" => PrivilegedStatus.Connected, "Cleaning" => PrivilegedStatus.Cleaning, "Disconnecting" => PrivilegedStatus.Disconnecting,
        "CleanupFailed" => PrivilegedStatus.CleanupFailed, "Error" => PrivilegedStatus.Error, _ => throw new ProtocolException("Unsupported response status.")
    };
    /// <summary>
    /// The error code names follow the same exact-match rule as the operation and status readers.
    /// </summary>
    private static PrivilegedErrorCode ReadErrorCode(ref System.Text.Json.Utf8JsonReader reader) => ReadString(ref reader) switch {
        "None" => PrivilegedErrorCode.None, "NotReady" => PrivilegedErrorCode.NotReady, "InvalidRequest" => PrivilegedErrorCode.InvalidRequest,
        "Unauthorized" => PrivilegedErrorCode.Unauthorized, "Busy" => PrivilegedErrorCode.Busy, "InstallFailed" => PrivilegedErrorCode.InstallFailed,
        "HandshakeFailed" => PrivilegedErrorCode.HandshakeFailed, "CleanupFailed" => PrivilegedErrorCode.CleanupFailed,
        "InternalFailure" => PrivilegedErrorCode.InternalFailure, "RealityUnavailable" => PrivilegedErrorCode.RealityUnavailable,
        _ => throw new ProtocolException("Unsupported response error code.")
    };
    /// <summary>
    /// Each element goes through ReadString, so null, number or nested elements fail. [] yields an
    /// empty, non-default array.
    /// </summary>
    private static ImmutableArray<string> ReadStrings(ref System.Text.Json.Utf8JsonReader reader) {
        RequireCurrent(ref reader, System.Text.Json.JsonTokenType.StartArray); var builder = ImmutableArray.CreateBuilder<string>();
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray) builder.Add(ReadString(ref reader));
        // This fires only if the loop stopped because Read returned false instead of reaching
        // EndArray.
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndArray) throw new ProtocolException("JSON array is incomplete.");
        return builder.ToImmutable();
    }
    /// <summary>
    /// The array is written under the given property name, with each value as a JSON string in list
    /// order.
    /// </summary>
    private static void WriteStrings(System.Text.Json.Utf8JsonWriter writer, string name, ImmutableArray<string> values) {
        writer.WriteStartArray(name); foreach (string value in values) writer.WriteStringValue(value); writer.WriteEndArray();
    }
    /// <summary>
    /// The operation-to-key table is shared by WriteRequest and DeserializeRequest. The key always
    /// matches the camelCase case labels in the request switch.
    /// </summary>
    private static string PayloadName(PrivilegedOperation operation) => operation switch {
        PrivilegedOperation.Connect => "connect",
        PrivilegedOperation.Disconnect => "disconnect",
        PrivilegedOperation.Status => "status",
        PrivilegedOperation.Reconcile => "reconcile",
        PrivilegedOperation.ConnectReality => "connectReality",
        PrivilegedOperation.DisconnectReality => "disconnectReality",
        PrivilegedOperation.RealityStatus => "realityStatus",
        PrivilegedOperation.ConnectTransportProfile => "connectTransportProfile",
        _ => throw new ProtocolException("Unsupported operation.")
    };
    /// <summary>
    /// This advances one token and requires it to be of the expected type. It is used only for the
    /// root StartObject.
    /// </summary>
    private static void RequireRead(ref System.Text.Json.Utf8JsonReader reader, System.Text.Json.JsonTokenType expected) { if (!reader.Read()) throw new ProtocolException("JSON is incomplete."); RequireCurrent(ref reader, expected); }
    /// <summary>
    /// This checks the current token without moving the reader. The exception message names the
    /// expected token type.
    /// </summary>
    private static void RequireCurrent(ref System.Text.Json.Utf8JsonReader reader, System.Text.Json.JsonTokenType expected) { if (reader.TokenType != expected) throw new ProtocolException($"Expected {expected}."); }

    // Checks the response envelope and that success, status and errorCode fit each other and the operation.
    private static void ValidateResponse(PrivilegedResponse response) {
        // The Enum.IsDefined checks catch values cast from out-of-range integers before the
        // pairing rules run. RequestId may not be Guid.Empty.
        if (response.Version != Version || response.RequestId == Guid.Empty || !Enum.IsDefined(response.Operation) ||
            !Enum.IsDefined(response.Status) || !Enum.IsDefined(response.ErrorCode))
            throw new ProtocolException("Response envelope contains an unsupported value.");
        // success is true exactly when errorCode is None.
        bool expectedSuccess = response.ErrorCode == PrivilegedErrorCode.None;
        if (response.Success != expectedSuccess) throw new ProtocolException("Response success and errorCode contradict each other.");
        // Eight statuses count as success. NotReady, CleanupFailed and Error are the only statuses
        // a failed response may carry.
        bool statusSuccess = response.Status is PrivilegedStatus.Clean or PrivilegedStatus.Disconnected or
            PrivilegedStatus.Installing or PrivilegedStatus.Connecting or PrivilegedStatus.Running or PrivilegedStatus.Connected or
            PrivilegedStatus.Cleaning or PrivilegedStatus.Disconnecting;
        if (response.Success != statusSuccess) throw new ProtocolException("Response success and status contradict each other.");
        if (!response.Success) {
            // Each failure status allows its own error codes. For example, Error with Busy passes,
            // while NotReady with Busy, or CleanupFailed with InternalFailure, is refused.
            bool diagnosticPair = response.Status switch {
                PrivilegedStatus.NotReady => response.ErrorCode is PrivilegedErrorCode.NotReady or PrivilegedErrorCode.RealityUnavailable,
                PrivilegedStatus.CleanupFailed => response.ErrorCode == PrivilegedErrorCode.CleanupFailed,
                PrivilegedStatus.Error => response.ErrorCode is PrivilegedErrorCode.InvalidRequest or PrivilegedErrorCode.Unauthorized or
                    PrivilegedErrorCode.Busy or PrivilegedErrorCode.InstallFailed or PrivilegedErrorCode.HandshakeFailed or
                    PrivilegedErrorCode.InternalFailure,
                _ => false
            };
            if (!diagnosticPair) throw new ProtocolException("Response status and errorCode contradict each other.");
        }
        // Each operation limits which statuses it can report. For example, a Disconnect reply with
        // Connected, or a Reconcile reply with Running, is rejected, while Status replies accept
        // any status that passed the checks above.
        bool valid = response.Operation switch {
            PrivilegedOperation.Connect => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Installing or
                PrivilegedStatus.Connecting or PrivilegedStatus.Running or PrivilegedStatus.Connected or
                PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            PrivilegedOperation.Disconnect => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Clean or PrivilegedStatus.Disconnected or
                PrivilegedStatus.Cleaning or PrivilegedStatus.Disconnecting or PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            PrivilegedOperation.Status => true,
            PrivilegedOperation.Reconcile => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Clean or
                PrivilegedStatus.Cleaning or PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            PrivilegedOperation.ConnectReality => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Installing or
                PrivilegedStatus.Connecting or PrivilegedStatus.Running or PrivilegedStatus.Connected or
                PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            PrivilegedOperation.DisconnectReality => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Clean or PrivilegedStatus.Disconnected or
                PrivilegedStatus.Cleaning or PrivilegedStatus.Disconnecting or PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            PrivilegedOperation.RealityStatus => response.Status is >= PrivilegedStatus.NotReady and <= PrivilegedStatus.Error,
            PrivilegedOperation.ConnectTransportProfile => response.Status is PrivilegedStatus.NotReady or PrivilegedStatus.Installing or
                PrivilegedStatus.Connecting or PrivilegedStatus.Running or PrivilegedStatus.Connected or
                PrivilegedStatus.CleanupFailed or PrivilegedStatus.Error,
            _ => false
        };
        // This runs after the pairing checks, so only responses that are consistent in themselves
        // reach the per-operation test.
        if (!valid) throw new ProtocolException("Response status is incompatible with operation.");
    }
}

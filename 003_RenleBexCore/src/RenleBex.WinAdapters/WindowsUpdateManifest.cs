/*
 * Defines a typed update manifest and a JSON wire record with snake_case property names, plus an
 * exception for update policy failures. The typed record holds a parsed Version, Uri and
 * timestamp, which the wire record keeps as strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleBex.WinAdapters
{
public sealed class UpdatePolicyException : Exception
{
    public UpdatePolicyException(string message) : base(message) { }
}

public sealed record WindowsUpdateManifest(
    string Channel,
    Version Version,
    Uri Url,
    string Sha256,
    long Size,
    bool Mandatory,
    DateTimeOffset ReleasedAt,
    string Notes,
    string SignerThumbprint);

/// <summary>
/// Matches WindowsUpdateManifest field for field, but version, url and released_at stay raw strings
/// that need parsing to build the typed record.
/// </summary>
internal sealed record WindowsUpdateWire(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("released_at")] string ReleasedAt,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("signer_thumbprint")] string SignerThumbprint);
}

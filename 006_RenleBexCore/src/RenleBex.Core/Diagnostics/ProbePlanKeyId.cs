/*
 * Derives a key ID as the lowercase hex SHA-256 of the given bytes, always 64 characters.
 */
using System.Security.Cryptography;

namespace RenleBex.Core.Diagnostics;

public static class ProbePlanKeyId
{
    public static string FromSubjectPublicKeyInfo(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).ToLowerInvariant();
}

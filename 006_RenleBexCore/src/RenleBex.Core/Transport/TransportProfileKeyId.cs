/*
 * Derives a key id as the lowercase hex SHA-256 of the given SubjectPublicKeyInfo bytes, which
 * gives 64 characters.
 */
namespace RenleBex.Core.Transport;

using System.Security.Cryptography;

public static class TransportProfileKeyId
{
    public static string FromSubjectPublicKeyInfo(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        return Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).ToLowerInvariant();
    }
}

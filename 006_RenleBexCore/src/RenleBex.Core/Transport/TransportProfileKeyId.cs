namespace RenleBex.Core.Transport;

using System.Security.Cryptography;

public static class TransportProfileKeyId
{
    public static string FromSubjectPublicKeyInfo(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var hash = SHA256.HashData(subjectPublicKeyInfo);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

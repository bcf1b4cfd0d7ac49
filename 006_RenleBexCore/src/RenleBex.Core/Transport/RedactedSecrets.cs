namespace RenleBex.Core.Transport;

/// <summary>Secret material handed to a transport engine; never printed.</summary>
public sealed class RedactedSecrets
{
    private RedactedSecrets()
    {
    }

    public static RedactedSecrets Empty { get; } = new();
}

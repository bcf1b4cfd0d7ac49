/*
 * Fixed named pipe settings: pipe path, access descriptor, open and pipe mode flags, and an
 * instance cap.
 */
namespace RenleBex.TunnelService.Transport;

public static class NamedPipeSecurity
{
    public const string PipeName = @"\\.\pipe\RenleBex\TunnelService\v1";
    /// <summary>
    /// The access mask given to IU here equals InteractiveClientRights, so change both together.
    /// </summary>
    public const string Sddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x0010019b;;;IU)";
    public const uint OpenMode = 0x00000003u;
    public const uint PipeMode = 0x00000008u;
    public const int MaximumInstances = 4;
    public const uint FileFlagFirstPipeInstance = 0x00080000;
    public const uint InteractiveClientRights = 0x0010019Bu;
}

// Replaces the one member of Vanara.PInvoke.Rpc (unserved) that the WFP calls need: the RPC authentication service.
namespace Vanara.PInvoke;

public static class Rpc
{
    /// <summary>RPC authentication services (rpcdce.h).</summary>
    public enum RPC_C_AUTHN : uint
    {
        RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF,
    }
}

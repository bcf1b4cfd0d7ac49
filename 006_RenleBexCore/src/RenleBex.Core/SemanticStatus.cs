/*
 * Declares five status levels, with Neutral as the zero default.
 */
namespace RenleBex.Core;

public enum SemanticStatus
{
    Neutral = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Error = 4,
}

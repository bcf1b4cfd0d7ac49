/*
 * Turns an access requirement into the title, message and button label of a user prompt, or into
 * no prompt when nothing is required.
 */
namespace RenleBex.Core;

public sealed record AccessRequirementPresentation(
    string Title,
    string Message,
    string ActionLabel);

public static class AccessRequirementPresentationExtensions
{
    /// <summary>
    /// None gives null, so callers can skip the prompt. Any value outside the three known cases
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static AccessRequirementPresentation? Present(this AccessRequirement requirement) => requirement switch
    {
        AccessRequirement.None => null,
        AccessRequirement.AuthenticationRequired => new("Sign in required", "Authenticate before starting a secure connection.", "Sign in"),
        AccessRequirement.ProvisioningRequired => new("Provisioning required", "Enroll this device before starting a secure connection.", "Start enrollment"),
        _ => throw new ArgumentOutOfRangeException(nameof(requirement), requirement, null)
    };
}

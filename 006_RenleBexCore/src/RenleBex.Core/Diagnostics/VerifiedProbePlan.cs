namespace RenleBex.Core.Diagnostics;

// Opaque capability accepted by diagnostics sources after signature and floor-policy checks.
public sealed class VerifiedProbePlan
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly cannot mint one.
    /// </summary>
    internal VerifiedProbePlan(ProbePlan plan) => Plan = plan;

    public ProbePlan Plan { get; }
}

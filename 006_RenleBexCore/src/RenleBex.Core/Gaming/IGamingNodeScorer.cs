/*
 * Declares a scorer that turns node measurements at a given time into one selection decision, with
 * optional session and probe-plan context.
 */
namespace RenleBex.Core.Gaming;

public interface IGamingNodeScorer
{
    GamingNodeSelectionDecision Select(
        IReadOnlyList<GamingNodeMeasurement> measurements,
        DateTimeOffset now,
        string? sessionId = null,
        int? probePlanRevision = null,
        string? probePlanSha256 = null);
}

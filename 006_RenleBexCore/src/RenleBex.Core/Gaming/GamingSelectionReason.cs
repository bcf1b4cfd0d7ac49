/*
 * Declares the reasons a gaming node can be selected, from metric comparisons to tie-breaks.
 */
namespace RenleBex.Core.Gaming;

public enum GamingSelectionReason
{
    LowestLoss = 0,
    LowestP95Latency = 1,
    LowestJitter = 2,
    LowestMedianLatency = 3,
    StaticRankTieBreak = 4,
    StableServerIdTieBreak = 5,
}

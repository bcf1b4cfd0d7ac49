/*
 * Holds at most one session-bound GamingNodeSelectionDecision for each instance. Commit and Clear
 * both run under the same lock. The first committed decision wins, and only its session can
 * release it.
 */
namespace RenleBex.Core.Gaming;

public sealed class GamingSessionNodeLock
{
    private readonly object sync = new();

    public GamingNodeSelectionDecision? Current { get; private set; }

    public void Commit(GamingNodeSelectionDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        if (decision.SessionId is null)
        {
            throw new ArgumentException("A session-bound gaming decision is required.");
        }

        lock (sync)
        {
            // The first commit stores the decision. A later commit succeeds only if it compares
            // equal to the held decision, so repeating the same commit is harmless and any other
            // decision throws.
            Current ??= decision;
            if (Current != decision)
            {
                throw new InvalidOperationException("The gaming node is locked for this session.");
            }
        }
    }

    public void Clear(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session ID is required.");
        }

        lock (sync)
        {
            // Clearing an empty lock succeeds for any non-blank session ID, while a lock held by
            // another session is left untouched and an exception is thrown.
            if (Current is not null && !string.Equals(Current.SessionId, sessionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A different gaming session owns the node lock.");
            }

            Current = null;
        }
    }
}

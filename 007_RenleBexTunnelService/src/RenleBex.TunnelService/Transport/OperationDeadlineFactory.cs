/*
 * Creates deadlines whose token cancels when the parent token cancels or when the timeout elapses,
 * whichever comes first.
 */
namespace RenleBex.TunnelService.Transport;

public sealed class OperationDeadlineFactory : IOperationDeadlineFactory
{
    public IOperationDeadline Create(TimeSpan timeout, CancellationToken parent)
    {
        // Accepts only timeouts above zero and up to two minutes: 110 seconds passes, while zero
        // or three minutes throws.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        return new Deadline(timeout, parent);
    }

    private sealed class Deadline : IOperationDeadline, IDisposable
    {
        private readonly CancellationTokenSource source;

        public Deadline(TimeSpan timeout, CancellationToken parent)
        {
            source = CancellationTokenSource.CreateLinkedTokenSource(parent);
            source.CancelAfter(timeout);
        }

        public CancellationToken Token => source.Token;

        /// <summary>
        /// Callers must dispose the deadline to release the linked token source and its timer.
        /// </summary>
        public void Dispose() => source.Dispose();
    }
}

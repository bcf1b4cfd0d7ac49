/*
 * Covers the demo repository's connection lifecycle. A pending connect is ended by CancelAsync,
 * and another by the caller's token. Retry then connects. Disposing during a pending connect
 * settles it as Disconnected, after which ConnectAsync throws ObjectDisposedException.
 */
using RenleBex.Core;
using RenleBex.DemoAdapters;

namespace RenleBex.Tests.Core;

public sealed class DemoRepositoryTests
{
    [Fact]
    public async Task Cancel_and_caller_cancellation_end_not_connected_then_retry_connects_and_dispose_settles()
    {
        using var repository = new InMemoryVpnRepository();

        var connecting = repository.ConnectAsync();
        Assert.Equal(ConnectionState.Connecting, repository.Current.ConnectionState);
        await repository.CancelAsync();
        await connecting;
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        Assert.Null(repository.Current.SelectedServer);

        // The 50 ms token cancels the demo connect before it completes; the call returns without
        // throwing and ends in Disconnected.
        using (var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(50)))
        {
            await repository.ConnectAsync(caller.Token);
        }
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);

        await repository.RetryAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);

        // Dispose while connecting settles the pending task as Disconnected instead of leaving it
        // hanging.
        var pending = repository.ConnectAsync();
        repository.Dispose();
        await pending;
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.ConnectAsync());
    }
}

using RenleBex.Core;
using RenleBex.DemoAdapters;

namespace RenleBex.Tests.Core;

public sealed class DemoRepositoryTests
{
    [Fact]
    public async Task Connect_publishes_connecting_then_connected_with_metrics_and_disconnect_keeps_smart_route()
    {
        using var repository = new InMemoryVpnRepository();
        var states = new List<HomeState>();
        repository.StateChanged += (_, state) => states.Add(state);

        repository.SetSmartRoute(true);
        await repository.ConnectAsync();

        Assert.Equal(
            [ConnectionState.Disconnected, ConnectionState.Connecting, ConnectionState.Connected],
            states.Select(state => state.ConnectionState));
        Assert.All(states, state => Assert.True(state.SmartRouteEnabled));
        var (server, metrics) = (repository.Current.SelectedServer!, repository.Current.Metrics);
        Assert.Equal(("Demo gateway", 24, 97, TimeSpan.FromSeconds(1)), (server.DisplayName, metrics.LatencyMs, metrics.RouteQualityPercent, metrics.SessionTime));
        Assert.Equal((24.0, 97.0), (metrics.LatencySamples![^1], metrics.QualitySamples![^1]));

        await repository.DisconnectAsync();

        Assert.Equal(HomeState.Empty with { SmartRouteEnabled = true }, repository.Current);
        Assert.Same(repository.Current, states[^1]);
    }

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

        using (var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(50)))
        {
            await repository.ConnectAsync(caller.Token);
        }
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);

        await repository.RetryAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);

        var pending = repository.ConnectAsync();
        repository.Dispose();
        await pending;
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.ConnectAsync());
    }
}

/*
 * Contract for a VPN state holder: Current gives the latest HomeState, StateChanged announces
 * replacements, and async commands drive connect, disconnect, cancel and retry.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenleBex.Core;

public interface IVpnRepository
{
    HomeState Current { get; }

    event EventHandler<HomeState>? StateChanged;

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    Task CancelAsync(CancellationToken cancellationToken = default);

    Task RetryAsync(CancellationToken cancellationToken = default);

    void SetSmartRoute(bool enabled);

    /// <summary>
    /// Default bodies make this and the next three members optional for implementers: they do
    /// nothing, and the catalog load completes at once.
    /// </summary>
    void SetGamingAcceleration(bool enabled)
    {
    }

    Task LoadServerCatalogAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    void SelectServer(string? serverId)
    {
    }

    void RefreshAccessState()
    {
    }
}

/*
 * Contract for starting one Xray runtime from an endpoint profile, then observing or stopping it
 * with the receipt that the start returned.
 */
using RenleBex.Core.Transport;

namespace RenleBex.TunnelService.Operations;

/// <summary>Starts/stops only the fixed-path native Xray sidecar under WFP protection.</summary>
public interface IRealityXrayController
{
    Task<RealityNativeReceipt> StartAsync(
        RealityEndpointProfile profile,
        CancellationToken cancellationToken);
    Task<bool> ObserveAsync(
        RealityNativeReceipt receipt,
        CancellationToken cancellationToken);
    Task StopAsync(
        RealityNativeReceipt receipt,
        CancellationToken cancellationToken);
}

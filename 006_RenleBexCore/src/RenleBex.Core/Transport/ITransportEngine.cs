/*
 * Declares a transport engine that reports its ID, kind and security. It measures a profile at a
 * given stage, connects with a profile and redacted secrets, and stops; every async call accepts a
 * cancellation token.
 */
namespace RenleBex.Core.Transport;

public interface ITransportEngine
{
    string TransportId { get; }

    TransportKind Kind { get; }

    TransportSecurity Security { get; }

    Task<TransportStageMeasurement> MeasureAsync(
        TransportProfile profile,
        TransportStage stage,
        CancellationToken cancellationToken);

    Task ConnectAsync(
        TransportProfile profile,
        RedactedSecrets secrets,
        CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

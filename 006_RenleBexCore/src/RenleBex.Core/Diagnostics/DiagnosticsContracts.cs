/*
 * Declares the enumerations that label each diagnostic observation by phase, target kind,
 * protocol, address family and confidence. It also declares the two contracts the orchestrator
 * drives: a source that captures observations for a verified plan, and a gate over the probe-plan
 * revision floor.
 */
namespace RenleBex.Core.Diagnostics;

public enum DiagnosticPhase
{
    PreConnect = 0,
    InTunnel = 1,
}

public enum DiagnosticTargetKind
{
    OwnedReflector = 0,
    OwnedDnsSentinel = 1,
    TunnelPeer = 2,
}

public enum ProbeProtocol
{
    UdpEcho = 0,
    TcpConnect = 1,
    Https = 2,
}

public enum ProbeAddressFamily
{
    IPv4 = 0,
    IPv6 = 1,
}

public enum ObservationConfidence
{
    Low = 0,
    Medium = 1,
    High = 2,
}

public interface IReadOnlyDiagnosticsSource
{
    Task<IReadOnlyList<NetworkObservation>> CaptureAsync(
        VerifiedProbePlan plan,
        DiagnosticPhase phase,
        CancellationToken cancellationToken);
}

// Reads and atomically advances the accepted probe-plan revision floor.
public interface IProbePlanRevisionGate
{
    ValueTask<int> ReadMinimumRevisionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A false result means the revision was not accepted, and the orchestrator then abandons the
    /// capture.
    /// </summary>
    ValueTask<bool> TryAcceptAsync(int revision, CancellationToken cancellationToken);
}

namespace RenleBex.WinAdapters;
/// <summary>Sanitized transport lifecycle event.</summary>
public sealed record TransportDiagnosticEvent(string AttemptId,int Sequence,string ServerId,string Transport,string Stage,string Outcome,string? ErrorCode,int? DurationMs,string AppVersion);

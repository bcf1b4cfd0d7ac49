/*
 * Time limits for each phase of a client exchange. The defaults give 5 seconds per phase, except
 * Command, which gets 110.
 */
namespace RenleBex.TunnelService.Transport;

public sealed record ServiceDeadlineOptions(
    TimeSpan Authentication,
    TimeSpan ReadFrame,
    TimeSpan Command,
    TimeSpan WriteFrame)
{
    public static ServiceDeadlineOptions Default { get; } = new(
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(110),
        TimeSpan.FromSeconds(5));
}

/*
 * Sets the pipe server's session cap and client accept timeout, and checks that both are in range.
 */
using System;
namespace RenleBex.TunnelService.Transport;
/// <summary>
/// Validate requires between 1 and MaximumInstances sessions and a timeout above zero and no more
/// than 30 seconds.
/// </summary>
public sealed record PipeServerOptions(int MaximumSessions,TimeSpan AcceptTimeout){public static PipeServerOptions Default{get;}=new(NamedPipeSecurity.MaximumInstances,TimeSpan.FromSeconds(15));public void Validate(){if(MaximumSessions is<1 or>NamedPipeSecurity.MaximumInstances)throw new ArgumentOutOfRangeException(nameof(MaximumSessions));if(AcceptTimeout<=TimeSpan.Zero||AcceptTimeout>TimeSpan.FromSeconds(30))throw new ArgumentOutOfRangeException(nameof(AcceptTimeout));}}

using System;
namespace RenleBex.TunnelService.Transport;
public sealed record PipeServerOptions(int MaximumSessions,TimeSpan AcceptTimeout){public static PipeServerOptions Default{get;}=new(4,TimeSpan.FromSeconds(15));public void Validate(){if(MaximumSessions is<1 or>4)throw new ArgumentOutOfRangeException(nameof(MaximumSessions));if(AcceptTimeout<=TimeSpan.Zero||AcceptTimeout>TimeSpan.FromSeconds(30))throw new ArgumentOutOfRangeException(nameof(AcceptTimeout));}}

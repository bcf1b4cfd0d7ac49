using RenleBex.TunnelService.Security;
using Microsoft.Extensions.Logging;

namespace RenleBex.TunnelService.Transport;

/// <summary>
/// One pipe session: authenticate the client process, read one request frame, run it, write one response,
/// each step under its own deadline. A rejected client gets no answer.
/// </summary>
public sealed class ClientConnectionProcessor
{
    private readonly IClientAuthenticator authenticator;
    private readonly IRequestFrameReader reader;
    private readonly IResponseFrameWriter writer;
    private readonly IServiceCommandHandler handler;
    private readonly IOperationDeadlineFactory deadlines;
    private readonly ServiceDeadlineOptions options;
    private readonly ILogger<ClientConnectionProcessor>? logger;

    public ClientConnectionProcessor(
        IClientAuthenticator authenticator,
        IRequestFrameReader reader,
        IResponseFrameWriter writer,
        IServiceCommandHandler handler,
        IOperationDeadlineFactory deadlines,
        ServiceDeadlineOptions options,
        ILogger<ClientConnectionProcessor>? logger = null)
    {
        this.authenticator = authenticator; this.reader = reader; this.writer = writer; this.handler = handler;
        this.deadlines = deadlines; this.options = options; this.logger = logger;
    }

    public async Task ProcessAsync(IClientPipeConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ClientAuthenticationResult authentication;
        using (var deadline = deadlines.Create(options.Authentication, cancellationToken))
        {
            authentication = connection.RetainedProcessHandle is { } retained
                ? await authenticator.AuthenticateAsync(retained, deadline.Token).ConfigureAwait(false)
                : await authenticator.AuthenticateAsync(connection.ClientProcessId, deadline.Token).ConfigureAwait(false);
        }

        using (authentication)
        {
            if (!authentication.IsAuthenticated || authentication.ProcessHandle is not { } process)
            {
                logger?.LogWarning("Pipe client {ProcessId} rejected: {Failure}.", connection.ClientProcessId, authentication.Failure);
                return;
            }

            var client = new AuthenticatedClientContext(process.UserSid, process.ProcessSessionId, process.ProcessId, process.CreationTimeUtc);
            byte[] request;
            using (var deadline = deadlines.Create(options.ReadFrame, cancellationToken))
                request = await reader.ReadAsync(connection.Stream, deadline.Token).ConfigureAwait(false);

            byte[] response;
            using (var deadline = deadlines.Create(options.Command, cancellationToken))
                response = await handler.HandleAsync(request, client, deadline.Token).ConfigureAwait(false);

            using (var deadline = deadlines.Create(options.WriteFrame, cancellationToken))
                await writer.WriteAsync(connection.Stream, response, deadline.Token).ConfigureAwait(false);
        }
    }
}

/*
 * Starts the tunnel as a Windows service. Main applies a process ACL policy, builds a generic
 * host, fills its container through ConfigureServices and runs it through RunHostAsync.
 * ConfigureServices registers the installer trust gate, runtime state, the engine and network
 * artifact authorities, the tunnel coordinator and the named-pipe server, with TunnelServiceWorker
 * as the hosted service. The Reality transport path is registered only when its feature gate loads
 * from the installer manifest, and it then wraps the base privileged operations.
 */
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Hosting;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Security;
using RenleBex.TunnelService.Transport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RenleBex.TunnelService;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Runs before the host is created, so the policy is already in place when any hosted
        // service or pipe server starts.
        WindowsServiceProcessAcl.ApplyClientQueryPolicy();

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "RenleBex Tunnel Service");
        ConfigureServices(builder.Services, builder.Configuration);

        using IHost host = builder.Build();
        IHostApplicationLifetime lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        // The stopping token is passed along so RunHostAsync can tell a cancellation caused by a
        // service stop from any other cancellation.
        await RunHostAsync(() => host.RunAsync(), lifetime.ApplicationStopping).ConfigureAwait(false);
    }

    /// <summary>
    /// Suppresses only an OperationCanceledException that carries the applicationStopping token,
    /// and only after that token has fired. Any other exception propagates to the caller, including
    /// a cancellation from another token or one raised before stop was requested.
    /// </summary>
    public static async Task RunHostAsync(
        Func<Task> runAsync,
        CancellationToken applicationStopping)
    {
        ArgumentNullException.ThrowIfNull(runAsync);

        try
        {
            await runAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (applicationStopping.IsCancellationRequested && exception.CancellationToken == applicationStopping)
        {
            // Expected Windows service stop. Every real startup fault preserves
            // its original SCM status and logged exception identity.
        }
    }

    /// <summary>
    /// Besides adding registrations, this method has side effects at configuration time: it probes
    /// the Reality feature gate and may recover orphaned filters, all before the host is built.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // A configured manifest path takes precedence, otherwise installer-trust-policy.json
        // beside the executable is used. The same path is later passed to the Reality feature
        // gate.
        string manifestPath = configuration["RenleBex:InstallerPolicyManifest"]
            ?? Path.Combine(AppContext.BaseDirectory, "installer-trust-policy.json");
        string signerThumbprint = configuration["RenleBex:InstallerPolicySignerThumbprint"] ?? string.Empty;
        // A single gate instance is registered under its concrete type and both interfaces, so
        // startup gating and payload policy checks share one object and its state.
        var startupGate = new InstallerManifestStartupGate(manifestPath, signerThumbprint);
        services.AddSingleton(startupGate);
        services.AddSingleton<IServiceStartupGate>(startupGate);
        services.AddSingleton<IInstalledPayloadPolicy>(startupGate);

        // The platform check runs inside the factory. On another OS, registration succeeds, but
        // the first resolve of the inspector throws PlatformNotSupportedException.
        services.AddSingleton<IProcessInspector>(_ =>
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Tunnel service requires Windows.");
            }

            return new WindowsProcessInspector();
        });
        services.AddSingleton<IActiveSessionInspector>(_ =>
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Tunnel service requires Windows.");
            }

            return new WindowsActiveSessionInspector();
        });
        services.AddSingleton<IBinaryTrustVerifier, WindowsBinaryTrustVerifier>();
        services.AddSingleton<IClientAuthenticator, ClientAuthenticator>();

        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IRuntimeStatePathPolicy>(_ =>
            new ProgramDataRuntimeStatePathPolicy(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
        services.AddSingleton<IRuntimeStateStore, RuntimeStateStore>();

        services.AddSingleton<ITunnelEngineController, AmneziaWgControllerAdapter>();
        services.AddSingleton<IEngineArtifactVerifier, ExpectedEngineArtifactVerifier>();
        services.AddSingleton<IServiceControlAuthority, WindowsServiceControlAuthority>();
        services.AddSingleton<IAdapterCleanupAuthority, WindowsWintunAdapterCleanupAuthority>();
        // Registered under its concrete type and then forwarded, so IRouteArtifactAuthority
        // resolves to that same single instance.
        services.AddSingleton<WindowsRouteKillSwitchAuthority>();
        services.AddSingleton<IRouteArtifactAuthority>(provider => provider.GetRequiredService<WindowsRouteKillSwitchAuthority>());
        services.AddSingleton<IDnsArtifactAuthority, WindowsDnsArtifactAuthority>();
        services.AddSingleton<IFirewallArtifactAuthority, WindowsRouteBackedFirewallAuthority>();
        services.AddSingleton<PrivilegedTunnelOperations>();

        // A null result leaves the Reality path off, and IPrivilegedTunnelOperations then maps
        // straight to PrivilegedTunnelOperations in the else branch.
        RealityNativeCapability? reality = RealityNativeFeatureGate.TryLoad(manifestPath, AppContext.BaseDirectory);
        if (reality is not null)
        {
            string realityStateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenleBex", "reality");
            var leaseAuthority = new WindowsRealityWfpLeaseAuthority();
            // Runs immediately during configuration, not when the host starts. The second argument
            // tells the lease authority whether a runtime.json from an earlier run exists in the
            // Reality state directory.
            leaseAuthority.RecoverOrphanedFilters(
                reality.XrayPath,
                File.Exists(Path.Combine(realityStateDirectory, "runtime.json")));
            services.AddWindowsRealityNativePath(reality, AppContext.BaseDirectory, realityStateDirectory, leaseAuthority);
            // Wraps the base PrivilegedTunnelOperations together with the Reality profile verifier
            // and lifecycle. The logger is fetched with GetService, so a missing logging
            // registration yields null instead of failing resolution.
            services.AddSingleton(provider => new ServiceOwnedTransportOperations(
                provider.GetRequiredService<PrivilegedTunnelOperations>(),
                provider.GetRequiredService<IServiceOwnedTransportProfileVerifier>(),
                provider.GetRequiredService<IServiceOwnedRealityLifecycle>(),
                provider.GetService<ILogger<ServiceOwnedTransportOperations>>()));
            // Through this forward, every consumer of IPrivilegedTunnelOperations receives the
            // Reality-aware wrapper rather than the base operations.
            services.AddSingleton<IPrivilegedTunnelOperations>(
                provider => provider.GetRequiredService<ServiceOwnedTransportOperations>());
            services.AddSingleton<IServiceOwnedTransportCoordinatorCommands, ServiceOwnedTransportCoordinatorCommandAdapter>();
        }
        else
        {
            services.AddSingleton<IPrivilegedTunnelOperations>(
                provider => provider.GetRequiredService<PrivilegedTunnelOperations>());
        }

        services.AddSingleton<IOwnerProcessMonitor, WindowsOwnerProcessMonitor>();
        // One coordinator instance backs both the command and lifecycle interfaces, so commands
        // and lifecycle control act on the same state.
        services.AddSingleton<TunnelCoordinator>();
        services.AddSingleton<ICoordinatorCommands>(provider => provider.GetRequiredService<TunnelCoordinator>());
        services.AddSingleton<ICoordinatorLifecycle>(provider => provider.GetRequiredService<TunnelCoordinator>());

        services.AddSingleton<WindowsNamedPipeFactory>();
        services.AddSingleton<IPipeConnectionAcceptor, WindowsPipeConnectionAcceptor>();
        services.AddSingleton<IOperationDeadlineFactory, OperationDeadlineFactory>();
        services.AddSingleton(ServiceDeadlineOptions.Default);

        services.AddSingleton(PipeServerOptions.Default);
        // A single adapter instance serves as both the request frame reader and the response frame
        // writer.
        services.AddSingleton<ProtocolFrameAdapter>();
        services.AddSingleton<IRequestFrameReader>(
            provider => provider.GetRequiredService<ProtocolFrameAdapter>());
        services.AddSingleton<IResponseFrameWriter>(
            provider => provider.GetRequiredService<ProtocolFrameAdapter>());
        services.AddSingleton<IServiceCommandHandler, CoordinatorCommandHandler>();
        services.AddSingleton<ClientConnectionProcessor>();
        services.AddSingleton<WindowsNamedPipeServer>();
        services.AddSingleton<ILocalPipeServer>(provider => provider.GetRequiredService<WindowsNamedPipeServer>());

        services.AddHostedService<TunnelServiceWorker>();
    }
}

/*
 * Registers the Windows native REALITY path in a dependency-injection container, after checking
 * that the capability is enabled and that its Xray path is the fixed location under the
 * installation root. The services are registered as singletons, built from the capability, the
 * supplied WFP authority and JSON files under the state directory. WindowsRealityNativeAuthority
 * is built by hand from the registered controller, observer, WFP authority, route authority and
 * resolver.
 */
using RenleBex.TunnelService.Coordination;
using RenleBex.WinAdapters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RenleBex.TunnelService.Operations;

public static class WindowsRealityNativeServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsRealityNativePath(
        this IServiceCollection services,
        RealityNativeCapability capability,
        string installationRoot,
        string stateDirectory,
        IRealityWfpLeaseAuthority wfp)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(wfp);
        if (!capability.ReleaseEnabled) throw new InvalidOperationException("REALITY native capability is disabled.");
        var root = Path.GetFullPath(installationRoot);
        var stateRoot = Path.GetFullPath(stateDirectory);
        // For a root of C:\App, capability.XrayPath must resolve to
        // C:\App\Engine\Xray\x64\xray.exe, compared case-insensitively; any other location throws
        // before anything is registered.
        if (!string.Equals(Path.GetFullPath(capability.XrayPath), Path.Combine(root, "Engine", "Xray", "x64", "xray.exe"),
            StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("REALITY Xray composition path is not fixed.");
        // TryAdd leaves an IClock the caller has already registered in place; every other
        // registration here uses Add.
        services.TryAddSingleton<IClock, SystemClock>();
        services.AddSingleton(capability);
        // The WFP authority instance supplied by the caller is registered as given, and the native
        // authority below resolves that same instance.
        services.AddSingleton(wfp);
        services.AddSingleton<IXrayProcessRunner>(_ =>
            new SystemXrayProcessRunner(capability.XrayPath));
        services.AddSingleton<IRealityXrayController>(sp => new HashPinnedXrayProcessController(
            capability,
            sp.GetRequiredService<IXrayProcessRunner>(),
            root));
        services.AddSingleton<IWindowsRealityNetworkObserver, WindowsRealityNetworkObserver>();
        services.AddSingleton<IRealityEndpointRouteAuthority, WindowsRealityEndpointRouteAuthority>();
        services.AddSingleton<IWindowsRealityUnderlayResolver, WindowsRealityUnderlayResolver>();
        // A factory is needed because the constructor also takes capability.XrayPath, a string the
        // container cannot supply. GetService returns null when no logger is registered, which the
        // constructor accepts.
        services.AddSingleton<IRealityNativeAuthority>(sp => new WindowsRealityNativeAuthority(
            sp.GetRequiredService<IRealityXrayController>(),
            sp.GetRequiredService<IWindowsRealityNetworkObserver>(),
            sp.GetRequiredService<IRealityWfpLeaseAuthority>(),
            sp.GetRequiredService<IRealityEndpointRouteAuthority>(),
            sp.GetRequiredService<IWindowsRealityUnderlayResolver>(),
            capability.XrayPath,
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WindowsRealityNativeAuthority>>()));
        // Runtime, revision and device-binding state are kept in three separate files under the
        // one state root.
        services.AddSingleton<IRealityRuntimeStore>(_ => new FileRealityRuntimeStore(
            Path.Combine(stateRoot, "runtime.json")));
        services.AddSingleton<IRealityProfileRevisionAuthority>(_ => new FileRealityProfileRevisionAuthority(
            Path.Combine(stateRoot, "revision.json")));
        services.AddSingleton<IRealityDeviceBindingAuthority>(_ => new FileRealityDeviceBindingAuthority(
            Path.Combine(stateRoot, "device-binding.json")));
        services.AddSingleton<RealityPrivilegedAuthorizationVerifier>();
        services.AddSingleton<IServiceOwnedTransportProfileVerifier, RealityTransportProfileVerifierAdapter>();
        services.AddSingleton<RealityNativeLifecycle>();
        // Forwards the interface to the concrete singleton, so both resolve to one shared
        // lifecycle instance.
        services.AddSingleton<IServiceOwnedRealityLifecycle>(sp => sp.GetRequiredService<RealityNativeLifecycle>());
        services.AddSingleton<RenleBex.TunnelService.Transport.IRealityCoordinatorCommands, RealityNativeCommandHandler>();
        return services;
    }
}

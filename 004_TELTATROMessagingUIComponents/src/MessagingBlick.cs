using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.Messaging.AzureServiceBus;
using TELTATRO.Messaging.UI.Components.Configuration;
using TELTATRO.Messaging.UI.Components.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Syncfusion.Blazor;
using Syncfusion.Licensing;
using System.Reflection;

namespace TELTATRO.Messaging.UI.Components;

/// <summary>
/// Plug-In for TELTATRO.Messaging.
/// 
/// Configuration Options (appsettings.json example):
///
/// "MessagingBlick": {
///   "SyncfusionLicenseKey": "..."
/// },
/// </summary>
public sealed class MessagingBlick : IBlick
{
    public string Name => "Messaging";
    /// <summary>
    /// Set once by the static constructor; the same value is returned from Version.
    /// </summary>
    public static readonly string BlickVersion;

    /// <summary>
    /// Uses the AssemblyInformationalVersionAttribute when present (without any '+' build metadata),
    /// otherwise Assembly.GetName().Version, falling back to 1.0.0.
    /// </summary>
    static MessagingBlick()
    {
        var informationalVersion = typeof(MessagingBlick).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (informationalVersion == null)
        {
            informationalVersion = typeof(MessagingBlick).Assembly.GetName().Version?.ToString() ?? "1.0.0";
        }
        // Example: "2.3.1+abc123" becomes "2.3.1"; a version with no '+' is kept whole.
        BlickVersion = informationalVersion.Split('+')[0];
    }

    public string Version => BlickVersion;

    public string Group => "TELTATRO";

    public void ConfigureServices(IServiceCollection services)
    {
        // Binds the "MessagingBlick" configuration section.
        services.AddOptions<MessagingBlickConfiguration>()
            .BindConfiguration(MessagingBlickConfiguration.SectionName);

        services.AddSyncfusionBlazor();
        
        // Licensing is deferred to host startup, when the bound options can be resolved.
        services.AddHostedService<SyncfusionLicenseActivation>();

        // TryAdd keeps any IErrorLogger the host already registered; the console logger is only a
        // fallback.
        services.TryAddSingleton<IErrorLogger, ConsoleErrorLogger>();
        services.AddMessagingComponents();
    }

    /// <summary>
    /// One parent entry with no link of its own, grouping the jobs and sagas pages.
    /// </summary>
    public IEnumerable<BlickNavItem> GetNavItems() =>
    [
        new("Messaging", null, "diagram-3",
        [
            new BlickNavItem("Recurring Jobs", "/messaging/jobs", "clock-history"),
            new BlickNavItem("Sagas", "/messaging/sagas", "list-task")
        ])
    ];

    public IEnumerable<BlickWidget> GetWidgets() =>
    [
        new BlickWidget(
            Title: "Recurring Jobs",
            Type: typeof(HangfireJobConfigurations))
    ];
}

// ── Hosted service: applies Syncfusion license key at startup ─────────────────

/// <summary>
/// Runs once on host startup and registers the Syncfusion license key if one is configured.
/// Keep this as a hosted service rather than calling it in ConfigureServices, because
/// ConfigureServices is called before the DI container is fully built (no app instance available).
/// </summary>
internal sealed class SyncfusionLicenseActivation : IHostedService
{
    private readonly IOptions<MessagingBlickConfiguration> _options;

    public SyncfusionLicenseActivation(IOptions<MessagingBlickConfiguration> options)
        => _options = options;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Read once at startup; later configuration changes do not re-register the license.
        var key = _options.Value.SyncfusionLicenseKey;
        // A blank or missing key skips registration entirely.
        if (!string.IsNullOrWhiteSpace(key))
        {
            SyncfusionLicenseProvider.RegisterLicense(key);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to undo on shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

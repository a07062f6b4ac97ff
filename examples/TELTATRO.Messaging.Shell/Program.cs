using Hangfire;
using Hangfire.InMemory;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.Shell.Components;
using TELTATRO.Messaging.Shell.Hosting;
using TELTATRO.Messaging.UI.Components;
using TELTATRO.Messaging.UI.Components.Notifications;

// The host's part for the MessagingBlick plug-in: what a production shell hands it is registered first, so it wins
// over the plug-in's fallbacks; then the blick adds its own services, nav items, widgets and pages.
var builder = WebApplication.CreateBuilder(args);
// Serves the framework's and the plug-in's static files straight from the build, whatever the environment.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<ITenantCatalog, SettingsTenantCatalog>();
builder.Services.AddSingleton<ISagaRepository, JsonFileSagaRepository>();
builder.Services.AddSingleton<JsonFileJobCatalog>();
builder.Services.AddSingleton<IHangfireRecurringJobConfigurationLoader>(services => services.GetRequiredService<JsonFileJobCatalog>());
builder.Services.AddSingleton<IHangfireRecurringJobConfigurationWriter>(services => services.GetRequiredService<JsonFileJobCatalog>());
builder.Services.AddSingleton<IJobRegistrar, HangfireJobRegistrar>();

// Live saga notifications: the subscriber takes a notification-channel subscription of its own for this shell
// instance, on the Azure Service Bus broker that Shell:ServiceBusConnectionString names (the in-process stand-in).
IErrorLogger errorLogger = new ConsoleErrorLogger();
builder.Services.AddSingleton(errorLogger);
builder.Services.AddMemoryCache();
UiNotificationsSetup.ConfigureServices(builder.Services,
    new ServiceBusConfiguration { ConnectionString = builder.Configuration["Shell:ServiceBusConnectionString"], UsePeekAndLock = true },
    errorLogger,
    $"shell-{Environment.MachineName}-{Environment.ProcessId}".ToLowerInvariant());

IBlick[] blicks = [new MessagingBlick()];
foreach (var blick in blicks)
{
    blick.ConfigureServices(builder.Services);
    builder.Services.AddSingleton(blick);
}

var app = builder.Build();
app.MapStaticAssets();
app.UseAntiforgery();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(blicks.Select(blick => blick.GetType().Assembly).Distinct().ToArray());

UiNotificationsSetup.MapNotificationsHub(app);

var catalog = await app.Services.GetRequiredService<IHangfireRecurringJobConfigurationLoader>().Load();
app.Services.GetRequiredService<IJobRegistrar>().RegisterConfigurableJobs(catalog);

app.Run();

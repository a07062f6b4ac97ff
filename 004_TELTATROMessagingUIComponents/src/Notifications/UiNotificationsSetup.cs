using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Publisher;
using TELTATRO.Messaging.AzureServiceBus.Subscriber;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Messaging.UI.Components.Notifications;

/// <summary>
/// Registers the services required for saga progress notifications in a Blazor Server shell.
/// Call <see cref="ConfigureServices"/> inside your ConfigureServices method, then
/// call <see cref="MapNotificationsHub"/> inside the app.UseEndpoints block.
/// </summary>
public class UiNotificationsSetup
{
    /// <summary>
    /// Adds all services needed for saga notifications: a singleton cache for recent notifications,
    /// a Service Bus publisher/subscriber pair, and a hosted service that connects to the Service Bus
    /// subscription and forwards incoming messages to SignalR clients.
    /// </summary>
    /// <param name="services">The application's dependency injection service collection.</param>
    /// <param name="messagingServiceBusConfiguration">Service Bus connection settings (connection string, subscription names, etc.).</param>
    /// <param name="errorLogger">Logger used by the Service Bus infrastructure to record connection or message processing errors.</param>
    /// <param name="sessionRoutingIdentifier">Identifier passed to the Service Bus subscriber to route messages to this instance.</param>
    public static void ConfigureServices(IServiceCollection services,
                                         IServiceBusConfiguration messagingServiceBusConfiguration,
                                         IErrorLogger errorLogger,
                                         string sessionRoutingIdentifier)
    {
        // Registered as a singleton over the application's IMemoryCache, so the hosted service and all
        // components share one cache.
        services.AddSingleton(svc => new UiNotificationsCache(svc.GetService<Microsoft.Extensions.Caching.Memory.IMemoryCache>()));
        // The publisher factory is registered here but not used by the notification service in
        // this file.
        services.AddSingleton<IServiceBusPublisherFactory<Saga>>(new AsbPublisherFactory<Saga>(messagingServiceBusConfiguration, errorLogger));
        services.AddSingleton<IServiceBusSubscriberFactory<Saga>>(new AsbSubscriberFactory<Saga>(messagingServiceBusConfiguration, errorLogger));

        // A factory lambda is used because the session routing identifier is a plain string that
        // the container cannot resolve by itself.
        services.AddHostedService(svc => new ServiceBusMessagingForSagaUserNotifications(svc.GetService<IServiceBusSubscriberFactory<Saga>>(),
                                                                                         svc.GetService<Microsoft.AspNetCore.SignalR.IHubContext<NotificationHub>>(),
                                                                                         svc.GetService<UiNotificationsCache>(),
                                                                                         sessionRoutingIdentifier));
    }

    /// <summary>
    /// Registers the NotificationHub SignalR endpoint at "/b3-notification-hub" so browser
    /// clients can establish a persistent connection to receive live notification events.
    /// </summary>
    /// <param name="endpoints">The ASP.NET Core endpoint route builder (typically the result of app.UseEndpoints).</param>
    public static void MapNotificationsHub(IEndpointRouteBuilder endpoints)
    {
        // Clients must connect to this exact path, since the hosted service broadcasts through
        // this hub.
        endpoints.MapHub<NotificationHub>("/b3-notification-hub");
    }
}

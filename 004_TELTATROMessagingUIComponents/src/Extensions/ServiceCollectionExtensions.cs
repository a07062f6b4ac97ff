/*
 * Registers fallback singletons for the saga repository, app configuration, recurring-job
 * configuration loader and writer, and job registrar, so the UI components can still be resolved
 * when the host supplies none of them.
 */
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.SagaExecutionCoordinator.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.UI.Components.Fallbacks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.Messaging.UI.Components.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddMessagingComponents(
            this IServiceCollection services)
        {
            // TryAddSingleton skips any service type that is already registered, so a host that
            // registers its real implementations before calling this keeps them.
            services.TryAddSingleton<ISagaRepository, NotConfiguredSagaRepository>();
            services.TryAddSingleton<IAppConfiguration, NotConfiguredAppConfiguration>();
            services.TryAddSingleton<IHangfireRecurringJobConfigurationLoader, NotConfiguredHangfireRecurringJobConfigurationLoader>();
            services.TryAddSingleton<IHangfireRecurringJobConfigurationWriter, NotConfiguredHangfireRecurringJobConfigurationWriter>();
            services.TryAddSingleton<IJobRegistrar, NotConfiguredJobRegistrar>();
            return services;
        }
    }
}

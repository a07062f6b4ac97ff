// Stand-in for the Syncfusion Blazor components (a paid product that no registry here serves): the licence entry point
// and the service registration. No key is ever accepted, so the components always run as the product does without a
// valid licence: they work, and show a one-line unlicensed notice.
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Refuses every key: this stand-in has no licence to grant.</summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}

namespace Syncfusion.Blazor
{
    public static class SyncfusionBlazorServiceCollectionExtensions
    {
        /// <summary>The stand-in components need no services of their own.</summary>
        public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
    }
}

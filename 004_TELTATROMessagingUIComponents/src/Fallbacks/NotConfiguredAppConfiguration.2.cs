/*
 * Supplies do-nothing fallbacks for app configuration and Hangfire recurring-job configuration.
 * Settings are plain mutable properties that are mostly null. Loading job configurations yields an
 * empty list, and saving them discards the input.
 */
using TELTATRO.Data.Core.Entities;
using TELTATRO.Messaging.SagaExecutionCoordinator.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.UI.Components.Fallbacks;
/// <summary>
/// Every setting can be assigned at runtime. Reading a setting that was never set gives null,
/// except for the numeric defaults below.
/// </summary>
internal sealed class NotConfiguredAppConfiguration : IAppConfiguration
{
    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public int AppMasterEntityVersion { get; set; } = 1;
    public string? AppMasterEntityFormat { get; set; }
    public string? TenantCode { get; set; }
    public string? DeploymentEnvironment { get; set; }
    public string? SMTPUsername { get; set; }
    public string? SMTPPassword { get; set; }
    public string? SMTPHost { get; set; }
    /// <summary>
    /// Defaults to 20 when nothing assigns it.
    /// </summary>
    public int SMTPPort { get; set; } = 20;
    public string? StatusCheckerInterval { get; set; }
    public string? CleanupStatusReportsAfterDaysCount { get; set; }
    public string? PurgeStatusChangeWaitingOnAcknowledgementAfterSeconds { get; set; }
    public string? UserIDInputScreenLabel { get; set; }
    public string? UserIDHintText { get; set; }
    public string? DataStoreConnectionString { get; set; }
    public string? HangfireStorageConnectionString { get; set; }
    /// <summary>
    /// Defaults to 0, the same as an unset int.
    /// </summary>
    public int TransactionRetentionDays { get; set; } = 0;
    public string? DispatchCatalogXml { get; set; }
    public string? StatusReportDestinationsCSV { get; set; }
    public string? DataStoreName { get; set; }
    public string? SagaGroupName { get; set; }
    /// <summary>
    /// Nullable, so it stays null until assigned.
    /// </summary>
    public int? SagaInStateMaximumDurationInSeconds { get; set; }
    public string? ConsoleLoggerVerbosityLevel { get; set; }
    public string? FileLoggerLevelFilterConfigurationKey { get; set; }
    public string? FileLoggerLogFolderConfigurationKey { get; set; }
    public string? FileLoggerLogFilenamePrefixConfigurationKey { get; set; }
    public string? FileLoggerLogIntervalConfigurationKey { get; set; }
}
internal sealed class NotConfiguredHangfireRecurringJobConfigurationLoader
    : IHangfireRecurringJobConfigurationLoader
{
    /// <summary>
    /// Each call returns a fresh empty list, so a caller that adds to it does not change what later
    /// calls return.
    /// </summary>
    public IList<HangfireRecurringJobConfiguration> All() => [];
}
internal sealed class NotConfiguredHangfireRecurringJobConfigurationWriter
    : IHangfireRecurringJobConfigurationWriter
{
    /// <summary>
    /// Discards the input without enumerating it, so a lazy sequence passed in is never evaluated.
    /// </summary>
    public void Save(IEnumerable<HangfireRecurringJobConfiguration> jobConfigurations) { }
}

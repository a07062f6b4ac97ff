/*
 * Holds the Service Bus connection and receive settings behind IServiceBusConfiguration and turns
 * them into a single log line. ToLogText keeps only the part of the connection string that begins
 * with "Endpoint=" (matched case-insensitively). It prints "Endpoint not set" when the string is
 * null or has no such part, and returns "null" for a null configuration.
 */
using TELTATRO.Messaging.Core.ServiceBus;
using System;
using System.Linq;

namespace TELTATRO.Messaging.AzureServiceBus.Configuration;

public class ServiceBusConfiguration : IServiceBusConfiguration
{
    public string ConnectionString { get; set; }
    public bool UsePeekAndLock { get; set; }
    public bool DebugMode { get; set; }
    public int MaxConcurrentCalls { get; set; }
    public TimeSpan MaxAutoRenewDuration { get; set; }
    public bool AbandonFailedMessagesForRedelivery { get; set; }
}

public static class ServiceBusConfigurationExtensions
{
    public static string ToLogText(this IServiceBusConfiguration configuration)
    {
        if (configuration is null)
            return "null";

        // Namespace only: keep keys, SAS tokens, and the shared-access key name out of the log.
        string? endPoint = configuration.ConnectionString?.Split(';').FirstOrDefault(part => part.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase));

        // AbandonFailedMessagesForRedelivery is read through a cast to ServiceBusConfiguration, so
        // for any other implementation the text shows false.
        return $"{endPoint ?? "Endpoint not set"}, DebugMode = {configuration.DebugMode}, MaxConcurrentCalls = {configuration.MaxConcurrentCalls}, MaxAutoRenewDuration = {configuration.MaxAutoRenewDuration}, UsePeekAndLock = {configuration.UsePeekAndLock}, AbandonFailedMessagesForRedelivery = {(configuration as ServiceBusConfiguration)?.AbandonFailedMessagesForRedelivery ?? false}";
    }
}

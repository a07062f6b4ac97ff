/*
 * Holds the Service Bus settings the publishers read; of these, the shown publishers use only
 * ConnectionString and DebugMode.
 */
using System;
using TELTATRO.Messaging.Core.ServiceBus;

// ReSharper disable once CheckNamespace

namespace TELTATRO.Messaging.AzureServiceBus.Configuration;

public class ServiceBusConfiguration : IServiceBusConfiguration
{
    public string ConnectionString { get; set; }

    public bool UsePeekAndLock { get; set; }

    public bool DebugMode { get; set; }

    public int MaxConcurrentCalls { get; set; }

    public TimeSpan MaxAutoRenewDuration { get; set; }
}

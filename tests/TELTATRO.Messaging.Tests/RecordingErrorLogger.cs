/*
 * Gathers every message the transports log into a thread-safe queue, so tests can assert on
 * retries and failures. Details, extra debugging text and metadata are dropped, and an exception
 * is kept only as its Message.
 */
using System.Collections.Concurrent;
using TELTATRO.Common.Logging;

namespace TELTATRO.Messaging.Tests;

/// <summary>Keeps what the transports log, so a test can see retries and failures.</summary>
public sealed class RecordingErrorLogger : IErrorLogger
{
    /// <summary>
    /// A concurrent queue, since transports may log from their own threads.
    /// </summary>
    public ConcurrentQueue<string> Entries { get; } = new();

    public void AddToSystemLog(string message, LogMetaData logMetaData = null) => Entries.Enqueue(message);
    public void AddWarningToErrorLog(string message, LogMetaData logMetaData = null) => Entries.Enqueue(message);
    public void AddToErrorLog(string message, string details, LogMetaData logMetaData = null) => Entries.Enqueue(message);
    public void AddToErrorLog(Exception exception) => Entries.Enqueue(exception.Message);
    public void AddToErrorLog(Exception exception, LogMetaData logMetaData) => Entries.Enqueue(exception.Message);
    public void AddToErrorLog(Exception exception, string extraDebuggingInfo, LogMetaData logMetaData = null) => Entries.Enqueue(exception.Message);
}

// Stand-in for the maker's TELTATRO.Common package (not served by any registry):
// the error-logger contract that the transports write to, and its log metadata.
namespace TELTATRO.Common.Logging;

public interface IErrorLogger
{
    void AddToSystemLog(string message, LogMetaData logMetaData = null);
    void AddWarningToErrorLog(string message, LogMetaData logMetaData = null);
    void AddToErrorLog(string message, string details, LogMetaData logMetaData = null);
    void AddToErrorLog(Exception exception);
    void AddToErrorLog(Exception exception, LogMetaData logMetaData);
    void AddToErrorLog(Exception exception, string extraDebuggingInfo, LogMetaData logMetaData = null);
}

/// <summary>Who or what a log entry belongs to (e.g. "SYSTEM"); None when nothing is known.</summary>
public class LogMetaData
{
    public static LogMetaData None => new LogMetaData(null);

    public string Source { get; }

    private LogMetaData(string source) => Source = source;

    public static LogMetaData Create(string source) => new LogMetaData(source);
}

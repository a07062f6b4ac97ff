// Stand-in for the maker's TELTATRO.Common package (not served by any registry):
// an error logger that writes each entry as one line to the console (errors and warnings to standard error).
using TELTATRO.Common.Logging;

namespace TELTATRO.Common.SimpleLogging.Console;

public class ConsoleErrorLogger : IErrorLogger
{
    public void AddToSystemLog(string message, LogMetaData logMetaData = null) => Write(System.Console.Out, "INFO", message, logMetaData);
    public void AddWarningToErrorLog(string message, LogMetaData logMetaData = null) => Write(System.Console.Error, "WARN", message, logMetaData);
    public void AddToErrorLog(string message, string details, LogMetaData logMetaData = null) => Write(System.Console.Error, "ERROR", $"{message} {details}", logMetaData);
    public void AddToErrorLog(Exception exception) => AddToErrorLog(exception, null, null);
    public void AddToErrorLog(Exception exception, LogMetaData logMetaData) => AddToErrorLog(exception, null, logMetaData);
    public void AddToErrorLog(Exception exception, string extraDebuggingInfo, LogMetaData logMetaData = null) =>
        Write(System.Console.Error, "ERROR", extraDebuggingInfo == null ? exception.ToString() : $"{extraDebuggingInfo} {exception}", logMetaData);

    private static void Write(TextWriter writer, string level, string message, LogMetaData logMetaData) =>
        writer.WriteLine($"{DateTime.UtcNow:O} {level}{(logMetaData?.Source == null ? "" : " " + logMetaData.Source)}: {message}");
}

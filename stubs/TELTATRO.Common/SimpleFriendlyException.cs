// Stand-in for the maker's TELTATRO.Common package (not served by any registry):
// an exception with a message fit for a user and the technical details beside it.
namespace TELTATRO.Common.ErrorHandling.Exceptions;

public class SimpleFriendlyException : Exception
{
    public string Details { get; }

    public SimpleFriendlyException(string friendlyMessage, string details) : base(friendlyMessage) => Details = details;
}

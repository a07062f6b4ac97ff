// Stand-in for the maker's TELTATRO.Common package (not served by any registry):
// an exception with a message fit for a user; the technical details beside it are taken and not kept, as nothing
// here reads them.
namespace TELTATRO.Common.ErrorHandling.Exceptions;

public class SimpleFriendlyException : Exception
{
    public SimpleFriendlyException(string friendlyMessage, string details) : base(friendlyMessage)
    {
    }
}

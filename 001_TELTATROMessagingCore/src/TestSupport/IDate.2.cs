/*
 * Abstraction over the current UTC time, so an implementation can supply either a real clock or a
 * fixed one.
 */
namespace TELTATRO.Messaging.Core.TestSupport
{
    public interface IDate
    {
        DateTime UtcNow { get; }
    }
}

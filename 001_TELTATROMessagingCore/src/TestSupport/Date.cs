/*
 * Supplies the system clock's current UTC time through IDate.
 */
namespace TELTATRO.Messaging.Core.TestSupport
{
    using System;

    public class Date : IDate
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}

namespace TELTATRO.Messaging.Core.TestSupport
{
    using System;

    public class Date : IDate
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}

/*
 * Exception that only passes the caller's message to the base Exception, adding no data of its
 * own.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions
{
    public class CurrentTaskNotValidException : Exception
    {
        public CurrentTaskNotValidException(string message)
            : base(message)
        {
        }
    }
}

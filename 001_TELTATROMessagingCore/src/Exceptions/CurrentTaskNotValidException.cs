/*
 * Carries a caller-supplied message about an invalid current task unchanged.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions;

public class CurrentTaskNotValidException
   : Exception
{
   public CurrentTaskNotValidException(string message)
      : base(message)
   {
   }
}

/*
 * Raised when a job is invoked while its earlier invocation is still waiting; names that job.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions;

public class PreviousJobStillWaitingException
   : Exception
{
   public PreviousJobStillWaitingException(
      string jobName)
      : base($"A previous invokation of the job '{jobName}' is still in the waiting state.")
   {
   }
}

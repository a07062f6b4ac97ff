/*
 * Reports a failed send to a named service, quoting the response message and its exception's
 * message; response.Exception must be set because its Message is read directly.
 */
using System;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.Core.Exceptions;

public class MessageNotSentException
   : Exception
{
   public MessageNotSentException(
      EnqueueTaskResponse response,
      string targetServiceName)
      : base($"ERROR sending message to service '{targetServiceName}'.  Response was: {response.Message}.  {response.Exception.Message}")
   {
   }
}

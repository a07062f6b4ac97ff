/*
 * Raised when a notification cannot be published because routing values were empty; the message
 * joins their names with commas, so ["A", "B"] reads "A, B".
 */
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Exceptions;

public class ContextNotificationNotValidException
   : Exception
{
   public ContextNotificationNotValidException(
      IEnumerable<string> missingValueNames,
      Guid notificationID)
      : base($"Notification {notificationID} cannot be published; these values are required for routing but were empty: {string.Join(", ", missingValueNames)}.")
   {
   }
}

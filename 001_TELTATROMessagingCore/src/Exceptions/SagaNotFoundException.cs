/*
 * Reports a saga instance that was not found, naming the searched place and the ID field with its
 * value.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions;

public class SagaNotFoundException
   : Exception
{
   public SagaNotFoundException(string placeSearched, string sagaIDFieldName, Guid sagaInstanceID)
      : base($"Saga with instance {sagaIDFieldName}='{sagaInstanceID}' not found in '{placeSearched}'")
   {
   }
}

/*
 * Reports a type mismatch for a named variable or property, giving the expected full type name and
 * then either NULL or the object's actual runtime type name.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions;

public class UnexpectedTypeException
   : Exception
{
   public UnexpectedTypeException(string variableOrPropertyName, object objectReference, Type expectedType)
      : base(
         objectReference == null
            ? $"{variableOrPropertyName} was expected to be of type '{expectedType.FullName}', but is NULL"
            : $"{variableOrPropertyName} was expected to be of type '{expectedType.FullName}', but is of type '{objectReference.GetType().FullName}'"
      )
   {
   }
}

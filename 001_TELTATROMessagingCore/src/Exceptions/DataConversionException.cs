/*
 * Reports a failed conversion and appends the value as text; because Convert.ToString turns null
 * into empty text, null or empty values show the UnknownValue marker.
 */
using System;

namespace TELTATRO.Messaging.Core.Exceptions;

public class DataConversionException
   : Exception
{
   const string UnknownValue = "Unknown_or_Empty";

   public DataConversionException(
      string dataConversionErrorMessage,
      object valueNotConverted)
      : base($"{dataConversionErrorMessage}  Value was: '{(Convert.ToString(valueNotConverted) is { Length: > 0 } valueText ? valueText : UnknownValue)}'")
   {
   }
}

/*
 * Exception for a value of the wrong type. The message gives the expected type's full name, and
 * then either NULL or the full name of the object's runtime type.
 */
namespace TELTATRO.Messaging.Core.Exceptions
{
    public class UnexpectedTypeException : Exception
    {
        public UnexpectedTypeException(string variableOrPropertyName, object? objectReference, Type expectedType)
            : base(objectReference is null ?
                  $"{variableOrPropertyName} was expected to be of type '{expectedType.FullName}', but is NULL" :
                  $"{variableOrPropertyName} was expected to be of type '{expectedType.FullName}', but is of type '{objectReference.GetType().FullName}'")
        {
        }
    }
}

/*
 * Exception reporting that a saga instance was not found. Its message names where the search took
 * place, the ID field and the instance Guid.
 */
namespace TELTATRO.Messaging.Core.Exceptions
{
    public class SagaNotFoundException : Exception
    {
        public SagaNotFoundException(string placeSearched, string sagaIDFieldName, Guid sagaInstanceID)
                : base($"Saga with instance {sagaIDFieldName}='{sagaInstanceID}' not found in '{placeSearched}'")
        {

        }
    }
}

/*
 * Exception whose message is the caller's text followed by the unconverted value in quotes, or by
 * the placeholder when that value's string form is null or empty.
 */
namespace TELTATRO.Messaging.Core.Exceptions
{
    public class DataConversionException : Exception
    {
        private const string UnknownValue = "Unknown_or_Empty";

        /// <summary>
        /// For example, ("Bad date.", 42) gives "Bad date.  Value was: '42'", and a null value
        /// gives the placeholder text inside the quotes.
        /// </summary>
        public DataConversionException(string dataConversionErrorMessage, object valueNotConverted)
            : base($"{dataConversionErrorMessage}  Value was: '{(string.IsNullOrEmpty(Convert.ToString(valueNotConverted)) ? UnknownValue : Convert.ToString(valueNotConverted))}'")
        {
        }
    }
}

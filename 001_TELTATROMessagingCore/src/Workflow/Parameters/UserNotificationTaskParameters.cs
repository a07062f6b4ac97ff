/*
 * Immutable progress notification inputs: a completion percentage and a message, built directly or
 * read from a parameter dictionary.
 */
using System.Collections.Generic;

using TELTATRO.Data.Core.Dictionaries;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class UserNotificationTaskParameters
    {
        private UserNotificationTaskParameters()
        {
        }

        public int PercentageCompleted { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// There is no range check, so values below 0 or above 100 are stored as given; a direct
        /// caller who omits the message gets an empty string.
        /// </summary>
        public static UserNotificationTaskParameters Create(int percentageCompleted, string message = "")
        {
            return new UserNotificationTaskParameters
            {
                Message = message,
                PercentageCompleted = percentageCompleted
            };
        }

        public static UserNotificationTaskParameters Create(IDictionary<string, object> parameters)
        {
            var percentageCompleted = parameters.GetSafeIntValue("PercentageCompleted");
            var message = parameters.GetSafeStringValue("Message");

            return Create(percentageCompleted, message);
        }
    }
}

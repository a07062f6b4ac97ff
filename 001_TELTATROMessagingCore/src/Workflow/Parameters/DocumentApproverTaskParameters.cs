/*
 * Carries the settings for a document approval task, with the command name defaulted but no other
 * value checked.
 */
namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class DocumentApproverTaskParameters
    {
        private DocumentApproverTaskParameters()
        { }

        public string CommandName { get; private set; }
        public string CompensatingCommandName { get; private set; }
        public string CodeType { get; set; }
        public string DocumentURL { get; set; }
        public string POSTJsonContentBody { get; set; }
        public string DocumentMimeType { get; set; }

        /// <summary>
        /// The command name is the only value touched. An empty or null name becomes
        /// "AssignVerificationCode", and every other argument, null included, is stored as given.
        /// </summary>
        public static DocumentApproverTaskParameters Create(
            string commandName,
            string compensatingCommandName,
            string codeType,
            string documentURL,
            string postJsonContentBody,
            string documentMimeType)
        {
            if (string.IsNullOrEmpty(commandName))
            {
                commandName = "AssignVerificationCode";
            }

            return new DocumentApproverTaskParameters
            {
                CommandName = commandName,
                CompensatingCommandName = compensatingCommandName,
                CodeType = codeType,
                DocumentURL = documentURL,
                POSTJsonContentBody = postJsonContentBody,
                DocumentMimeType = documentMimeType
            };
        }
    }
}

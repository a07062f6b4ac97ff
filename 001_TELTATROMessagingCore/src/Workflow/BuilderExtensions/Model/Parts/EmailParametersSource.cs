/*
 * Optional email settings: the subject, sender and recipient details as plain strings. It also
 * holds an API URL and access key from which a recipient list can be fetched.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts
{
    public class EmailParametersSource
    {
        public string? Subject { get; set; }
        public string? ToAddress { get; set; }
        public string? ToName { get; set; }
        public string? CCEmails { get; set; }
        public string? BCCEmail { get; set; }
        public string? FromAddress { get; set; }
        public string? FromName { get; set; }

        public string? RecipientListFromAPIURL { get; set; }
        public string? RecipientListFromAPIAccessKey { get; set; }
    }
}

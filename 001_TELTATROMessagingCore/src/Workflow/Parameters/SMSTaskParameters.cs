/*
 * Inputs for sending one SMS from a workflow task. Its factory fixes the command name to "SendSMS"
 * and validates none of the values.
 */
using TELTATRO.Data.Core.Dictionaries;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class SMSTaskParameters
    {
        public string CommandName { get; private set; }
        public string TenantCode { get; private set; }

        public string TemplateName { get; set; }
        public string ToMobile { get; set; }
        public string Content { get; set; }

        public string PreferredProviderCode { get; set; }

        public string IncludedImageUrl { get; set; }

        /// <summary>
        /// The provider code defaults to "Twilio" when omitted. TemplateName is not set here and
        /// stays null unless it is assigned afterwards.
        /// </summary>
        public static SMSTaskParameters CreateForSendSMSTask(string tenantCode, string toMobile, string content, string preferredProviderCode = "Twilio", string includedImageUrl = null)
        {
            return new SMSTaskParameters
            {
                CommandName = "SendSMS",
                TenantCode = tenantCode,

                ToMobile = toMobile,
                Content = content,
                PreferredProviderCode = preferredProviderCode,
                IncludedImageUrl = includedImageUrl
            };
        }
    }
}

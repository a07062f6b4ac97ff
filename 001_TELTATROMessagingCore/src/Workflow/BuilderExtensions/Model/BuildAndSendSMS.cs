/*
 * Data for building a document and sending it by SMS: an ID, a tenant code, where the document's
 * parameters come from and where the SMS parameters come from.
 */
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using DocumentBuilder.Contracts;
using System;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model
{
    public class BuildAndSendSMS
    {
        public Guid ID { get; set; }
        public string? TenantCode { get; set; }
        public DocumentParametersSource? DocumentParametersSource { get; set; }
        public SMSParametersSource? SMSParametersSource { get; set; }
    }
}

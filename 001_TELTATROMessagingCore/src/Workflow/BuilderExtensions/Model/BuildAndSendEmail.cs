/*
 * Data for building a document and emailing it: an ID, a tenant code, where the document's
 * parameters come from and where the email's parameters come from.
 */
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using DocumentBuilder.Contracts;
using System;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model
{
    public class BuildAndSendEmail
    {
        public Guid ID { get; set; }
        public string? TenantCode { get; set; }
        public DocumentParametersSource? DocumentParametersSource { get; set; }
        public EmailParametersSource? EmailParametersSource { get; set; }
    }
}

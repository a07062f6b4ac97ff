/*
 * Holds the inputs for a task that builds a document and emails it: the tenant, the document
 * source settings and the email source settings, plus a fresh ID. The dictionary overload reads
 * the three values by key and delegates to the typed overload. The typed overload validates them
 * and fills a missing document group from the tenant code.
 */
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using DocumentBuilder.Contracts;
using System;
using System.Collections.Generic;

using TELTATRO.Data.Core.Dictionaries;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class BuildDocumentAndSendEmailTaskParameters
    {
        public Guid ID { get; set; }
        public string TenantCode { get; set; }

        public DocumentParametersSource DocumentParametersSource { get; set; }

        public EmailParametersSource EmailParametersSource { get; set; }

        public static BuildDocumentAndSendEmailTaskParameters Create(
            string tenantCode,
            DocumentParametersSource documentParametersSource,
            EmailParametersSource emailParametersSource
        )
        {
            if (string.IsNullOrEmpty(tenantCode))
                throw new ArgumentNullException("tenantCode");
            if (documentParametersSource == null)
                throw new ArgumentNullException("documentParametersSource");
            if (emailParametersSource == null)
                throw new ArgumentNullException("emailParametersSource");

            // An empty Group is filled in on the caller's own source object, so the caller sees
            // the change too; for example, a null Group with tenant "T1" becomes "T1".
            if (string.IsNullOrEmpty(documentParametersSource.Group))
                documentParametersSource.Group = tenantCode;

            // Each Create call gets a new Guid, so two calls with identical inputs still produce
            // different IDs.
            return new BuildDocumentAndSendEmailTaskParameters
            {
                ID = Guid.NewGuid(),
                TenantCode = tenantCode,
                DocumentParametersSource = documentParametersSource,
                EmailParametersSource = emailParametersSource
            };
        }

        public static BuildDocumentAndSendEmailTaskParameters Create(IDictionary<string, object> parameters)
        {
            var tenantCode = parameters.GetSafeStringValue("TenantCode");
            var documentParametersSource = parameters.GetSafeObjectValue<DocumentParametersSource>("DocumentParametersSource");
            var emailParametersSource = parameters.GetSafeObjectValue<EmailParametersSource>("EmailParametersSource");

            return Create(tenantCode, documentParametersSource, emailParametersSource);
        }
    }
}

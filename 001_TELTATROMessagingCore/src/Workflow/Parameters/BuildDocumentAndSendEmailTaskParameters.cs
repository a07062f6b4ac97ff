/*
 * Packages what a combined build-a-document-then-email task needs: a tenant code, the document
 * parameter source and the email parameter source, stamped with a new ID. The dictionary overload
 * reads those three values under their property names and hands them to the typed Create, so both
 * paths share one set of checks. The typed Create may also fill in the document source's Group
 * before wrapping everything.
 */
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using TELTATRO.Data.Core.Dictionaries;
using DocumentBuilder.Contracts;
using System;
using System.Collections.Generic;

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
            EmailParametersSource emailParametersSource)
        {
            // The checks run in argument order, so with several bad inputs the exception names the
            // first one: tenant code, then document source, then email source.
            if (string.IsNullOrEmpty(tenantCode))
            {
                throw new ArgumentNullException(nameof(tenantCode));
            }
            if (documentParametersSource == null)
            {
                throw new ArgumentNullException(nameof(documentParametersSource));
            }
            if (emailParametersSource == null)
            {
                throw new ArgumentNullException(nameof(emailParametersSource));
            }
            // When no Group is set, the tenant code is written into the caller's own
            // DocumentParametersSource object, so the caller sees the change too. For example,
            // tenant "ACME" with an empty Group leaves Group as "ACME".
            if (string.IsNullOrEmpty(documentParametersSource.Group))
            {
                documentParametersSource.Group = tenantCode;
            }

            return new BuildDocumentAndSendEmailTaskParameters
            {
                ID = Guid.NewGuid(),
                TenantCode = tenantCode,
                DocumentParametersSource = documentParametersSource,
                EmailParametersSource = emailParametersSource
            };
        }

        public static BuildDocumentAndSendEmailTaskParameters Create(
            IDictionary<string, object> parameters)
        {
            string tenantCode = parameters.GetSafeStringValue(nameof(TenantCode));
            DocumentParametersSource documentParameters = parameters.GetSafeObjectValue<DocumentParametersSource>(nameof(DocumentParametersSource), false);
            EmailParametersSource emailParameters = parameters.GetSafeObjectValue<EmailParametersSource>(nameof(EmailParametersSource), false);

            // The tenant code is trimmed before validation, so surrounding spaces never reach the
            // stored TenantCode.
            return Create(tenantCode?.Trim(), documentParameters, emailParameters);
        }
    }
}

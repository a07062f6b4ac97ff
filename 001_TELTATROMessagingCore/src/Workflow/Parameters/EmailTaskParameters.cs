/*
 * Holds everything needed to send one email: recipients, subject, content or template, sender,
 * optional server credentials and attachments. The typed Create checks the required fields. It
 * serialises attachments to a JSON string and encrypts any server password, so only the ciphertext
 * and its IV are stored. The dictionary overload reads the same values, including a plain password
 * and AES key that never become properties, and forwards them. GetDecryptedEmailServerPassword and
 * GetAssignedEmailTaskAttachments undo those two transformations later.
 */
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Data.Core.Dictionaries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class EmailTaskParameters
    {
        private EmailTaskParameters()
        { }

        public string CommandName { get; private set; }
        public string TenantCode { get; private set; }
        public string Subject { get; set; }
        public string TemplateName { get; set; }
        public string ToAddress { get; set; }
        public string ToName { get; set; }
        public string Content { get; set; }
        public string CCEmails { get; set; }
        /// <summary>
        /// Both obsolete properties use error: true, so any code that references them fails to
        /// compile, and Create never sets them.
        /// </summary>
        [Obsolete("Use BCCEmails instead", error: true)]
        public string BCCEmail { get; set; }
        public string BCCEmails { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; }
        public string EmailServerUsername { get; set; } = null;
        public string EncryptedEmailServerPassword { get; set; } = null;
        public string EncryptedEmailServerPasswordVector { get; set; } = null;

        [Obsolete("Use AttachmentsJSON instead", error: true)]
        public string FileStorageAttachmentsPathsCSV { get; set; }
        public string AttachmentsJSON { get; set; }

        /// <summary>
        /// Both the ciphertext and its IV must be present, because decryption needs both. Check
        /// this before calling GetDecryptedEmailServerPassword.
        /// </summary>
        public bool HaveEmailServerPassword => !EncryptedEmailServerPassword.IsNullOrEmpty() && !EncryptedEmailServerPasswordVector.IsNullOrEmpty();

        /// <summary>
        /// The key must be the same 32-character key used in Create; the stored IV is supplied
        /// automatically.
        /// </summary>
        public string GetDecryptedEmailServerPassword(string aesEncryptionKey) => EmailServerPasswordProtection.DecryptPassword(EncryptedEmailServerPassword, aesEncryptionKey, EncryptedEmailServerPasswordVector);

        public static EmailTaskParameters Create(string commandName,
            string tenantCode,
            string toName, string toAddress, string subject, string content, string templateName,
            string ccEmailsCSV, string bccEmailsCSV, 
            string fromName = null, string fromAddress = null,
            string emailServerUsername = null, string emailServerPassword = null,
            string aesEncryptionKey = null,
            EmailTaskAttachment[] attachments = null)
        {
            // Four fields are required, and they are checked in this order: tenant, recipient
            // address, subject, content. A template name does not replace the need for content.
            if (string.IsNullOrEmpty(tenantCode))
            {
                throw new ArgumentNullException(nameof(TenantCode));
            }
            if (string.IsNullOrEmpty(toAddress))
            {
                throw new ArgumentNullException(nameof(ToAddress));
            }
            if (string.IsNullOrEmpty(subject))
            {
                throw new ArgumentNullException(nameof(Subject));
            }
            if (string.IsNullOrEmpty(content))
            {
                throw new ArgumentNullException(nameof(Content));
            }
            tenantCode = tenantCode?.Trim();
            var result = new EmailTaskParameters
            {
                CommandName = commandName,
                TenantCode = tenantCode,
                ToName = toName,
                ToAddress = toAddress,
                Subject = subject,
                Content = content,
                TemplateName = templateName,
                CCEmails = ccEmailsCSV,
                BCCEmails = bccEmailsCSV,
                FromAddress = fromAddress,
                FromName = fromName,
                EmailServerUsername = emailServerUsername,
                AttachmentsJSON = JsonConvert.SerializeObject(attachments ?? Array.Empty<EmailTaskAttachment>())
            };

            // A password is encrypted only when one is given, and then the key must be exactly 32
            // characters or EncryptPassword throws ArgumentException. Without a password, the key
            // is ignored and both encrypted fields stay null.
            if (!emailServerPassword.IsNullOrEmpty())
            {
                result.EncryptedEmailServerPassword = EmailServerPasswordProtection.EncryptPassword(emailServerPassword, aesEncryptionKey, out string encryptedPasswordVector);
                result.EncryptedEmailServerPasswordVector = encryptedPasswordVector;
            }

            return result;
        }

        public static EmailTaskParameters Create(
            IDictionary<string, object> parameters, string commandName)
        {
            string tenantCode = parameters.GetSafeStringValue(nameof(TenantCode));
            string toName = parameters.GetSafeStringValue(nameof(ToName));
            string toAddress = parameters.GetSafeStringValue(nameof(ToAddress));
            string subject = parameters.GetSafeStringValue(nameof(Subject));
            string content = parameters.GetSafeStringValue(nameof(Content));
            string templateName = parameters.GetSafeStringValue(nameof(TemplateName));
            string ccEmails = parameters.GetSafeStringValue(nameof(CCEmails));
            string bccEmails = parameters.GetSafeStringValue(nameof(BCCEmails));
            string fromName = parameters.GetSafeStringValue(nameof(FromName));
            string fromAddress = parameters.GetSafeStringValue(nameof(FromAddress));
            string emailServerUsername = parameters.GetSafeStringValue(nameof(EmailServerUsername));
            // The password and key are read under literal names because no property carries them.
            // The plaintext password is used only to produce the stored ciphertext.
            string emailServerPassword = parameters.GetSafeStringValue("EmailServerPassword");
            string aesEncryptionKey = parameters.GetSafeStringValue("AesEncryptionKey");
            string attachmentsJSON = parameters.GetSafeStringValue(nameof(AttachmentsJSON));
            // Blank attachment JSON becomes an empty array. Any other JSON is parsed here and
            // serialised again in Create.
            EmailTaskAttachment[] attachments = string.IsNullOrWhiteSpace(attachmentsJSON) ? Array.Empty<EmailTaskAttachment>() : JsonConvert.DeserializeObject<EmailTaskAttachment[]>(attachmentsJSON);

            return Create(
                commandName,
                tenantCode?.Trim(),
                toName,
                toAddress,
                subject,
                content,
                templateName,
                ccEmails,
                bccEmails,
                fromName,
                fromAddress,
                emailServerUsername,
                emailServerPassword,
                aesEncryptionKey,
                attachments);
        }

        /// <summary>
        /// Reverses the serialisation done in Create. For example, attachments passed as null are
        /// stored as "[]", which comes back as an empty array.
        /// </summary>
        public EmailTaskAttachment[] GetAssignedEmailTaskAttachments()
        {
            if(!string.IsNullOrWhiteSpace(AttachmentsJSON))
            {
                return JsonConvert.DeserializeObject<EmailTaskAttachment[]>(AttachmentsJSON);
            }
            else
            {
                return Array.Empty<EmailTaskAttachment>();
            }
        }
    }
}

/*
 * Carries everything needed to send one email from a workflow task: the tenant, the recipients,
 * the subject and content, an optional template, CC and BCC lists, the sender, email server
 * credentials and attachments. Create checks the mandatory fields, encrypts any supplied server
 * password with AES, and serializes the attachments to JSON. The dictionary overload reads the
 * same inputs by key, deserializing the attachments from JSON first. Consumers read the data back
 * through GetAssignedEmailTaskAttachments and GetDecryptedEmailServerPassword.
 */
using System;
using System.Collections.Generic;
using TELTATRO.Common.Cryptography;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Data.Core.Dictionaries;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    /// <summary>
    /// One attachment entry, serialized into EmailTaskParameters.AttachmentsJSON as part of an
    /// array.
    /// </summary>
    public sealed class EmailTaskAttachment
    {
        public string Attachment { get; set; }
        public string AttachmentFileName { get; set; }
        public string AttachmentContentType { get; set; }
        public EmailTaskAttachmentRepresentationType AttachmentRepresentationType { get; set; }
    }

	public class EmailTaskParameters
	{
		private EmailTaskParameters()
		{
		}

        public string CommandName { get; private set; }
		public string TenantCode { get; private set; }

		public string Subject { get; set; }
		public string TemplateName { get; set; }
		public string ToAddress { get; set; }
		public string ToName { get; set; }
		public string Content { get; set; }
		public string CCEmails { get; set; }

        /// <summary>
        /// The error flag is true, so any code that references BCCEmail fails to compile; BCCEmails
        /// holds the value instead.
        /// </summary>
        [Obsolete("Use BCCEmails instead", true)]
		public string BCCEmail { get; set; }
        public string BCCEmails { get; set; }

		public string FromAddress { get; set; }
		public string FromName { get; set; }

		public string EmailServerUsername { get; set; }

		public string EncryptedEmailServerPassword { get; set; }
		public string EncryptedEmailServerPasswordVector { get; set; }

        [Obsolete("Use AttachmentsJSON instead", true)]
		public string FileStorageAttachmentsPathsCSV { get; set; }

        public string AttachmentsJSON { get; set; }

        /// <summary>
        /// True only when both the ciphertext and its vector are present, since decryption needs
        /// both.
        /// </summary>
        public bool HaveEmailServerPassword =>
            !EncryptedEmailServerPassword.IsNullOrEmpty() && !EncryptedEmailServerPasswordVector.IsNullOrEmpty();

        /// <summary>
        /// Needs the same key that Create used for encryption; the stored vector is passed back in
        /// together with the ciphertext.
        /// </summary>
        public string GetDecryptedEmailServerPassword(string aesEncryptionKey) =>
            AesOperation.DecryptString(EncryptedEmailServerPassword, aesEncryptionKey, EncryptedEmailServerPasswordVector);

		public static EmailTaskParameters Create(string commandName, string tenantCode, string toName, string toAddress, string subject,
			string content, string templateName, string ccEmailsCSV, string bccEmailsCSV, string fromName = null,
			string fromAddress = null, string emailServerUsername = null, string emailServerPassword = null,
			string aesEncryptionKey = null, EmailTaskAttachment[] attachments = null)
		{
			//Only required ones should be mandatory now, since many of the other input 
			//fields may become calculated in the future. i.e.,  content for approval requests.
			if (string.IsNullOrEmpty(tenantCode))
                throw new ArgumentNullException("TenantCode");

			if (string.IsNullOrEmpty(toAddress))
                throw new ArgumentNullException("ToAddress");

			if (string.IsNullOrEmpty(subject))
                throw new ArgumentNullException("Subject");

			if (string.IsNullOrEmpty(content))
                throw new ArgumentNullException("Content");


			var emailTaskParameters = new EmailTaskParameters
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

			// The password is kept only in encrypted form, and EncryptString hands back the vector
			// through its out parameter, which must be stored for decryption. Without a password
			// both encrypted fields remain null, and HaveEmailServerPassword is then false.
			if (!emailServerPassword.IsNullOrEmpty())
			{
				emailTaskParameters.EncryptedEmailServerPassword = AesOperation.EncryptString(emailServerPassword,
					aesEncryptionKey, out string emailServerPasswordVector);
				emailTaskParameters.EncryptedEmailServerPasswordVector = emailServerPasswordVector;
			}

			return emailTaskParameters;
		}

		public static EmailTaskParameters Create(IDictionary<string, object> parameters, string commandName)
		{
			var tenantCode = parameters.GetSafeStringValue("TenantCode");
			var toName = parameters.GetSafeStringValue("ToName");
			var toAddress = parameters.GetSafeStringValue("ToAddress");
			var subject = parameters.GetSafeStringValue("Subject");
            var content = parameters.GetSafeStringValue("Content");
            var templateName = parameters.GetSafeStringValue("TemplateName");
			var ccEmailsCSV = parameters.GetSafeStringValue("CCEmails");
			var bccEmailsCSV = parameters.GetSafeStringValue("BCCEmails");
			var fromName = parameters.GetSafeStringValue("FromName");
			var fromAddress = parameters.GetSafeStringValue("FromAddress");
			var emailServerUsername = parameters.GetSafeStringValue("EmailServerUsername");
			var emailServerPassword = parameters.GetSafeStringValue("EmailServerPassword");
			var aesEncryptionKey = parameters.GetSafeStringValue("AesEncryptionKey");
			var attachmentsJSON = parameters.GetSafeStringValue("AttachmentsJSON");
			// A blank AttachmentsJSON gives an empty array; text that is not valid JSON makes
			// DeserializeObject throw.
			var attachments = string.IsNullOrWhiteSpace(attachmentsJSON) ? Array.Empty<EmailTaskAttachment>() :
				JsonConvert.DeserializeObject<EmailTaskAttachment[]>(attachmentsJSON);


			return Create(commandName, tenantCode, toName, toAddress, subject, content, templateName,
				ccEmailsCSV, bccEmailsCSV, fromName, fromAddress, emailServerUsername, emailServerPassword, aesEncryptionKey,
				attachments);
		}

		public EmailTaskAttachment[] GetAssignedEmailTaskAttachments()
		{
			// Applies the same blank-to-empty rule as the dictionary Create, so a blank value
			// gives callers an empty array rather than null.
			return string.IsNullOrWhiteSpace(AttachmentsJSON) ? Array.Empty<EmailTaskAttachment>() :
				JsonConvert.DeserializeObject<EmailTaskAttachment[]>(AttachmentsJSON);
		}
	}
}

/*
 * Tells whether an email attachment is Base64 text or an Azure blob file path.
 */
using System.Diagnostics.CodeAnalysis;

namespace TELTATRO.Messaging.Core.Workflow.Parameters;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public enum EmailTaskAttachmentRepresentationType
{
   Base64,
   AzureBlobFilePath,
}

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    /// <summary>
    /// Attachment metadata, held as JSON in EmailTaskParameters.AttachmentsJSON. The path and the
    /// file name are kept separately.
    /// </summary>
    public sealed class EmailTaskAttachment
    {
        /// <summary>
        /// This path should NOT include the file name and extension
        /// </summary>
        public string Attachment { get; set; }

        /// <summary>
        /// Including the file extension. Should NOT include the path
        /// </summary>
        public string AttachmentFileName { get; set; }

        public string AttachmentContentType { get; set; }

        public EmailTaskAttachmentRepresentationType AttachmentRepresentationType { get; set; }
    }
}

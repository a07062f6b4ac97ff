/*
 * How an email task's attachment content is represented; Base64 is the only option.
 */
namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public enum EmailTaskAttachmentRepresentationType
    {
        Base64
    }
}

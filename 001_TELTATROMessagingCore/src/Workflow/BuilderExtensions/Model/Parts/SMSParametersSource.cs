/*
 * Optional SMS settings: the target mobile number, a preferred provider code and the URL of an
 * image to include.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts
{
    public class SMSParametersSource
    {
        public string? ToMobile { get; set; }
        public string? PreferredProviderCode { get; set; }
        public string? IncludedImageURL { get; set; } 
    }
}

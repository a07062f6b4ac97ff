/*
 * Carries the settings for a document-building task: template, group, record lookup details, merge
 * values and merge type, with defaults for the command name and merge type.
 */
namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class DocumentBuilderTaskParameters
    {
        private DocumentBuilderTaskParameters()
        { }

        public string CommandName { get; private set; }
        public string CompensatingCommandName { get; private set; }
        public string TemplateName { get; set; }
        public string Group { get; set; }
        public string GetRecordURL { get; set; }
        public string GetRecordAccessKey { get; set; }
        public string MergeFieldValuesJson { get; set; }
        /// <summary>
        /// MergeType holds a free-form string; this class does not restrict its values.
        /// </summary>
        public string MergeType { get; set; }

        /// <summary>
        /// No argument is validated. Null or empty values are stored unchanged, except the command
        /// name.
        /// </summary>
        public static DocumentBuilderTaskParameters Create(
            string commandName,
            string compensatingCommandName,
            string templateName,
            string group,
            string getRecordURL,
            string getRecordAccessKey,
            string mergeFieldValuesJson,
            string mergeType = "Html")
        {
            if (string.IsNullOrEmpty(commandName))
            {
                // An empty command name becomes "BuildDocument".
                commandName = "BuildDocument";
            }

            return new DocumentBuilderTaskParameters
            {
                CommandName = commandName,
                CompensatingCommandName = compensatingCommandName,
                TemplateName = templateName,
                Group = group,
                GetRecordURL = getRecordURL,
                GetRecordAccessKey = getRecordAccessKey,
                MergeFieldValuesJson = mergeFieldValuesJson,
                MergeType = mergeType
            };
        }
    }
}

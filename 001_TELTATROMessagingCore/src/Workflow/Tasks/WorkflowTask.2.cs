/*
 * The base state of a workflow task as serialized with Json.NET: the handling service, the command
 * name and payload, parameters, status, completion data, request flags and notification texts. The
 * members marked JsonIgnore are computed, so they are derived again from the stored fields after
 * deserialization.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public class WorkflowTask
    {
        /// <summary>
        /// Written to JSON as the enum name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public KnownService HandledByKnownService { get; set; }
        [JsonIgnore]
        public string HandledByServiceName => HandledByKnownService.ToString();

        /// <summary>
        /// JsonProperty lets Json.NET set the value on deserialization even though the setter is
        /// internal.
        /// </summary>
        [JsonProperty]
        public int TaskNumber { get; internal set; }
        public string CommandName { get; set; }
        public JObject CommandObject { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
        public WorkflowTaskStatus Status { get; set; }
        public int? SagaPercentCompleteOnceTaskFinishedExecution { get; set; }

        [JsonIgnore]
        public bool WasSuccessful => Status == WorkflowTaskStatus.Success;
        public string ResultMessage { get; set; }
        public DateTime DateCompleted { get; set; }
        [JsonIgnore]
        public bool WasCompleted => DateCompleted != default(DateTime);

        public TaskRequestFlags TaskRequestFlags { get; set; }


        public string NotificationMessageOnStart { get; set; }
        public string NotificationMessageOnSuccess { get; set; }
        public string NotificationMessageOnFailure { get; set; }


        public WorkflowTask(KnownService handledByKnownService, string commandName)
        {
            HandledByKnownService = handledByKnownService;
            CommandName = commandName;
            // Parameters starts as an empty dictionary, so it is non-null unless it is reassigned.
            Parameters = new Dictionary<string, object>();
        }
    }
}

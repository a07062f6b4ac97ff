using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    /// <summary>
    /// NOTE: WHENEVER ADDING NEW PROPERTIES TO WORKFLOW-RELATED CLASSES, KEEP
    /// IN MIND THAT YOU MIGHT HAVE EXISTING JSON CLOB RECORDS THAT DO NOT
    /// HAVE THE NEW PROPERTIES.
    /// 
    /// IN YOUR CODE, YOU SHOULD HANDLE THIS SCENARIO
    /// GRACEFULLY.
    /// </summary>
    public class WorkflowTask
    {
        /// <summary>
        /// Stored as the enum name, so renaming a KnownService member breaks stored records, while
        /// reordering the members does not.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public KnownService HandledByKnownService { get; set; }

        /// <summary>
        /// [JsonProperty] lets Json.NET use the internal setter when reading stored records.
        /// </summary>
        [JsonProperty]
        public int TaskNumber { get; internal set; } // set once the Task has been executed, indicates the order of execution

        public string CommandName { get; set; }

        public JObject CommandObject { get; set; }
        public IDictionary<string, object> Parameters { get; set; }

        public WorkflowTaskStatus Status { get; set; }

        /// <summary>
        /// Percent complete out of 100%. This is the total percent complete to display in the Saga viewer
        /// Once the SagaPercentCompleteOnceTaskFinishedExecution is set then the Saga stops evaluating task status
        /// to obtain its progress and will simply display the value saved in the SagaPercentCompleteOnceTaskFinishedExecution
        /// </summary>
        public int? SagaPercentCompleteOnceTaskFinishedExecution { get; set; }

        /// <summary>
        /// if there was a problem, then will contain the exception details
        /// </summary>
        public string ResultMessage { get; set; }

        public DateTime DateCompleted { get; set; }

        public TaskRequestFlags TaskRequestFlags { get; set; }

        /// <summary>
        /// Derived values are left out of the JSON and recomputed on each access.
        /// </summary>
        [JsonIgnore]
        public string HandledByServiceName => HandledByKnownService.ToString();
        [JsonIgnore]
        public bool WasSuccessful => Status == WorkflowTaskStatus.Success;
        /// <summary>
        /// Completion is inferred from DateCompleted. default(DateTime) means not completed, so a
        /// finished task must always set it.
        /// </summary>
        [JsonIgnore]
        public bool WasCompleted => DateCompleted != default(DateTime);

        public string NotificationMessageOnStart { get; set; }
        public string NotificationMessageOnSuccess { get; set; }
        public string NotificationMessageOnFailure { get; set; }

        public WorkflowTask(KnownService handledByKnownService, string commandName)
        {
            this.HandledByKnownService = handledByKnownService;
            this.CommandName = commandName;
            this.Parameters = new Dictionary<string, object>();
        }
    }
}

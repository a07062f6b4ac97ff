/*
 * Strategy that adds a DocumentApprover task with an optional compensating command, through the
 * builder's service-and-command AddNextTask overload. It is the service default, so
 * ConfigurableTasks routes every DocumentApprover configuration here whatever its command name.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddDocumentApproverTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.DocumentApprover;

        public bool IsDefaultTaskForService => true;

        /// <summary>
        /// This is never assigned, so it is always null. In the dictionary overload an empty
        /// CommandName therefore becomes null rather than a real default.
        /// </summary>
        public string DefaultCommandName { get; }

        public string DefaultCompensatingCommandName { get; }

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddNextTask(KnownService.DocumentApprover, sagaTaskConfiguration.CommandName, sagaTaskConfiguration.CompensatingCommandName);
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            string commandName = parameters.GetSafeStringValue("CommandName");
            string compensatingCommandName = parameters.GetSafeStringValue("CompensatingCommandName");

            commandName = string.IsNullOrEmpty(commandName) ? this.DefaultCommandName : commandName;
            compensatingCommandName = string.IsNullOrEmpty(compensatingCommandName) ? this.DefaultCompensatingCommandName : compensatingCommandName;

            builder.AddNextTask(KnownService.DocumentApprover, commandName, compensatingCommandName);
        }
    }
}

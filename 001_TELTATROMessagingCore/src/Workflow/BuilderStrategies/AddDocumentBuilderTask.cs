/*
 * Strategy that adds a DocumentBuilder task through the builder's service-and-command AddNextTask
 * overload. It is the service default, so ConfigurableTasks routes DocumentBuilder configurations
 * here whether or not their command is NONE.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddDocumentBuilderTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.DocumentBuilder;

        public bool IsDefaultTaskForService => true;

        public string DefaultCommandName => "NONE";

        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            // The configuration's names are passed on as given; only the dictionary overload
            // substitutes defaults.
            builder.AddNextTask(KnownService.DocumentBuilder, sagaTaskConfiguration.CommandName, sagaTaskConfiguration.CompensatingCommandName);
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            string commandName = parameters.GetSafeStringValue("CommandName");
            string compensatingCommandName = parameters.GetSafeStringValue("CompensatingCommandName");

            // A missing or empty CommandName becomes NONE. For example, an empty dictionary yields
            // command NONE with a null compensation.
            commandName = string.IsNullOrEmpty(commandName) ? this.DefaultCommandName : commandName;
            compensatingCommandName = string.IsNullOrEmpty(compensatingCommandName) ? this.DefaultCompensatingCommandName : compensatingCommandName;
            
            builder.AddNextTask(KnownService.DocumentBuilder, commandName, compensatingCommandName);
        }
    }
}

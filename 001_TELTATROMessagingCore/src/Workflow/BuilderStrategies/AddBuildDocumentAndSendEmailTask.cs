/*
 * Adds a build-document-and-send-email task to a saga for the Communication service. Both AddTask
 * overloads turn a parameter dictionary into BuildDocumentAndSendEmailTaskParameters through its
 * dictionary Create and pass it to the builder extension. One overload takes the dictionary from a
 * task configuration, the other takes it directly.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddBuildDocumentAndSendEmailTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.Communication;
        public bool IsDefaultTaskForService => false;
        public string DefaultCommandName => "BuildDocumentAndSendEmail";
        /// <summary>
        /// No default compensating command name is supplied for this task.
        /// </summary>
        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddBuildDocumentAndSendEmailTask(BuildDocumentAndSendEmailTaskParameters.Create(sagaTaskConfiguration.Parameters));
        }

		public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
		{
			builder.AddBuildDocumentAndSendEmailTask(BuildDocumentAndSendEmailTaskParameters.Create(parameters));
		}
    }
}

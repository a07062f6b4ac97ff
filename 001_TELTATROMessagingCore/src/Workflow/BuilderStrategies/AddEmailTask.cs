/*
 * Strategy that adds a Communication email task. As the first Communication entry in
 * ConfigurableTasks' list and a service default, it receives Communication configurations with an
 * empty command name. It also receives those whose command no other Communication strategy claims.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddEmailTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.Communication;

        public bool IsDefaultTaskForService => true;

        public string DefaultCommandName => "SendEmail";

        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            // An empty CommandName yields a task with command SendEmail; any other name is kept as
            // given.
            var commandName = string.IsNullOrEmpty(sagaTaskConfiguration.CommandName) ? this.DefaultCommandName : sagaTaskConfiguration.CommandName;
            builder.AddSendEmailTask(EmailTaskParameters.Create(sagaTaskConfiguration.Parameters, commandName));
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            string commandName = parameters.GetSafeStringValue("CommandName");
            commandName = string.IsNullOrEmpty(commandName) ? this.DefaultCommandName : commandName;

            builder.AddSendEmailTask(EmailTaskParameters.Create(parameters, commandName));
        }
    }
}

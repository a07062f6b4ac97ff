/*
 * Strategy that adds a custom command task with a compensation. It is the Custom service default
 * and the shared instance in ConfigurableTasks has no DefaultCommandName, so every Custom
 * configuration lands here. Both AddTask overloads build CustomCommandTaskParameters and call
 * AddCustomCommandTask.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddCustomCommandTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.Custom;

        public bool IsDefaultTaskForService => true;
        public string DefaultCommandName { get; set; }
        public string DefaultCompensatingCommandName { get; set; }

        public AddCustomCommandTask() { }

        /// <summary>
        /// Defaults set here are used only by the dictionary overload of AddTask.
        /// </summary>
        public AddCustomCommandTask(string defaultCommandName, string defaultCompensatingCommandName)
        {
            this.DefaultCommandName = defaultCommandName;
            this.DefaultCompensatingCommandName = defaultCompensatingCommandName;
        }

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            // Names are passed on as configured, with no default substitution and no empty check.
            builder.AddCustomCommandTask(CustomCommandTaskParameters.Create(sagaTaskConfiguration.Parameters, sagaTaskConfiguration.CommandName, sagaTaskConfiguration.CompensatingCommandName));
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            string commandName = parameters.GetSafeStringValue("CommandName");
            string compensatingCommandName = parameters.GetSafeStringValue("CompensatingCommandName");

            // Missing or empty names fall back to the defaults; for example, no CommandName with
            // DefaultCommandName Notify gives Notify. The compensating name may stay null.
            commandName = string.IsNullOrEmpty(commandName) ? this.DefaultCommandName : commandName;
            compensatingCommandName = string.IsNullOrEmpty(compensatingCommandName) ? this.DefaultCompensatingCommandName : compensatingCommandName;            

            // Only the forward command is required. With neither a dictionary value nor a default,
            // this throws ArgumentNullException.
            if (string.IsNullOrEmpty(commandName))
            {
                throw new ArgumentNullException("CommandName");
            }

            builder.AddCustomCommandTask(CustomCommandTaskParameters.Create(parameters, commandName, compensatingCommandName));
        }
    }
}

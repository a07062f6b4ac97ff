/*
 * Turns saga task configurations into tasks on a SagaBuilder. For each configuration it picks one
 * strategy from a fixed list and lets that strategy append the task. Selection first matches
 * service and command name, then falls back to the service's default strategy, and throws when
 * neither exists.
 */
using TELTATRO.Messaging.Core.Workflow.BuilderStrategies;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class ConfigurableTasks
    {
        /// <summary>
        /// One shared instance of each strategy serves every call. Because lookups use
        /// FirstOrDefault, this order decides ties; for example, AddEmailTask comes before
        /// AddBuildDocumentAndSendEmailTask for Communication.
        /// </summary>
        private static readonly IEnumerable<IAddTaskToSagaStrategy> _addTaskToSagaStrategies = new IAddTaskToSagaStrategy[]
        {
            new AddUpsertDataListItemTask(),
            new AddCustomCommandTask(),
            new AddDocumentBuilderTask(),
            new AddDocumentApproverTask(),
            new AddEmailTask(),
            new AddBuildDocumentAndSendEmailTask(),
            new AddETLTask(),
            new AddProcessManagerTask(),
            new AddSagaExecutionCoordinatorTask(),
            new AddShellTask(),
            new AddUserNotificationTask(),
        };

        public static SagaBuilder AddTasks(this SagaBuilder sagaBuilder, IEnumerable<SagaTaskConfiguration> taskConfigurations)
        {
            foreach (var taskConfiguration in taskConfigurations)
            {
                // An empty CommandName takes the first strategy for the service, so Communication
                // with no command gives AddEmailTask. Otherwise DefaultCommandName must equal the
                // command, so CRUD with Upsert gives AddUpsertDataListItemTask.
                IAddTaskToSagaStrategy strategy = string.IsNullOrEmpty(taskConfiguration.CommandName) ? _addTaskToSagaStrategies.FirstOrDefault(x => x.ServiceName == taskConfiguration.ServiceName)
                                                                                                        : _addTaskToSagaStrategies.FirstOrDefault(x => x.ServiceName == taskConfiguration.ServiceName && x.DefaultCommandName == taskConfiguration.CommandName);

                //If we have no strategy for a specific command we need to try and find a default strategy
                strategy = strategy == null ?  _addTaskToSagaStrategies.FirstOrDefault(x => x.ServiceName == taskConfiguration.ServiceName && x.IsDefaultTaskForService) : strategy;
                
                // Reached when no strategy names the command and none is the service default. For
                // example, CRUD with any command other than Upsert ends here.
                if(strategy == null)
                {
                    throw new ArgumentException($"Task could no be created for service {taskConfiguration.ServiceName}");
                }


                //set the tenant code parameter if it is present!
                if (!string.IsNullOrEmpty(sagaBuilder.Saga?.TenantCode))
                {
                    // Writes into the caller's configuration, overwriting any TenantCode already
                    // there. It runs before AddTask so that the strategy's parameter parsing sees
                    // it.
                    taskConfiguration.Parameters["TenantCode"] = sagaBuilder.Saga.TenantCode;
                }

                

                strategy.AddTask(sagaBuilder, taskConfiguration);
            }
            return sagaBuilder;
        }
    }
}

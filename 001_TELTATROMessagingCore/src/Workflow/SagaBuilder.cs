/*
 * Builds a saga in two phases: the constructor fixes its identity and notification target from an
 * optional configuration, then each AddNextTask call appends one task pair and returns the builder
 * for chaining. The finished saga is read from the Saga property. A task's number comes from the
 * list's size at the moment it is added.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// Builds a <see cref="Saga"/>: its identity from the configuration, then its tasks in the order they are added,
/// numbered from 1.
/// </summary>
public class SagaBuilder
{
    public Saga Saga { get; }

    public SagaBuilder(string sagaName, SagaConfiguration sagaConfiguration)
    {
        // A null configuration gives DoNotNotify, so the switch below falls to null and never
        // reads the null configuration.
        var targetType = sagaConfiguration?.SagaNotificationTargetType ?? SagaNotificationTargetType.DoNotNotify;
        Saga = new Saga
        {
            SagaName = sagaName,
            NotificationSagaName = sagaName,
            TenantCode = sagaConfiguration?.TenantCode,
            Tags = sagaConfiguration?.Tags,
            CreatedBy = sagaConfiguration?.CreatedBy,
            NotificationTarget = new SagaNotificationTarget
            {
                TargetType = targetType,
                Target = targetType switch
                {
                    SagaNotificationTargetType.Tenant => sagaConfiguration.TenantCode,
                    SagaNotificationTargetType.User => sagaConfiguration.CreatedBy,
                    _ => null,
                },
            },
        };
    }

    public SagaBuilder AddNextTask(WorkflowTask task, WorkflowTask compensatingTask = null)
    {
        // Example: with two pairs already added, the new task gets number 3, and its compensating
        // task shares that number, so both halves of a pair carry one number.
        task.TaskNumber = Saga.Tasks.Count + 1;
        if (compensatingTask != null)
        {
            compensatingTask.TaskNumber = task.TaskNumber;
        }
        Saga.Tasks.Add(new WorkflowTaskAndCompensatingTask(task, compensatingTask));
        return this;
    }

    /// <summary>
    /// A null compensating command name leaves the pair without a compensating task; when one is
    /// given, both commands go to the same service.
    /// </summary>
    public SagaBuilder AddNextTask(KnownService service, string commandName, string compensatingCommandName) =>
        AddNextTask(new WorkflowTask(service, commandName),
            compensatingCommandName == null ? null : new WorkflowTask(service, compensatingCommandName));
}

/*
 * Services with preset channel names. A member's text, lowercased, becomes its queue or topic base
 * name, so renaming a member changes those channel names.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    public enum KnownService
    {
        Unknown,
        Custom,
        Communication,
        DocumentBuilder,
        UserNotification,
        ETLRunner,
        WorkflowEngine,
        ProcessManager,
        CRUD,
        Shell,
        SagaExecutionCoordinator,
        IntegrationTest,
        DocumentApprover
    }
}

/*
 * Holds builder extensions that each set a single saga flag.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    /// <summary>
    /// Configurable simple property setters
    /// </summary>
    public static class SagaConfigurables
    {
        public static SagaBuilder PublishRoutingSlipEvents(this SagaBuilder sagaBuilder)
        {
            // This only sets the flag to true, so repeated calls change nothing further.
            sagaBuilder.Saga.NotifySagaExecutionCoordinatorWhenStateChanges = true;
            return sagaBuilder;
        }
    }
}

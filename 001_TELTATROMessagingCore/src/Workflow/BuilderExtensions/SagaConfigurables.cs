namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    /// <summary>
    /// Configurable simple property setters
    /// </summary>
    public static class SagaConfigurables
    {
        public static SagaBuilder PublishRoutingSlipEvents(this SagaBuilder sagaBuilder)
        {
            sagaBuilder.Saga.NotifySagaExecutionCoordinatorWhenStateChanges = true;
            return sagaBuilder;
        }
    }
}

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using TELTATRO.Messaging.Core.Workflow.Parameters;
    using TELTATRO.Messaging.Core.Workflow.Tasks;

    /// <summary>
    /// The compensation is always created, even when no compensating command name is given.
    /// </summary>
    public static class CustomCommandTask
    {
        /// <summary>
        ///   Add a custom command task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        /// <param name="parameters">The task parameters object.</param>
        public static SagaBuilder AddCustomCommandTask(this SagaBuilder sagaBuilder, CustomCommandTaskParameters parameters)
        {
            var toDoCCT = new WorkflowCustomCommandTask(parameters.CommandName, parameters.CommandParameters, parameters.PublishToQueueName);

            // Uses the same CommandParameters instance and queue as the forward task. Only the
            // command name differs, so handlers tell the two apart by name.
            var undoCCT = new WorkflowCustomCommandTask(parameters.CompensatingCommandName, parameters.CommandParameters, parameters.PublishToQueueName);

            sagaBuilder.AddNextTask(toDoCCT, undoCCT);

            return sagaBuilder;
        }
    }
}

namespace TELTATRO.Messaging.Core.Workflow
{
    using System;

    /// <summary>
    /// Flags to dictate how WorkflowTask is sent out
    /// </summary>
    [Flags]
    public enum TaskRequestFlags
    {
        /// <summary>
        /// No extra components are added to the task parameters.
        /// </summary>
        None = 0,
        AddDatabaseConnectionComponentsToParameters = 1
    }
}

/*
 * Bit flags that request extra handling for a task. Values combine with bitwise OR, and None is
 * zero.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model
{
    [Flags]
    public enum TaskRequestFlags
    {
        None = 0,
        AddDatabaseConnectionComponentsToParameters = 1
    }
}

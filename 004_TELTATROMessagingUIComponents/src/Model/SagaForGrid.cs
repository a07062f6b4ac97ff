using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System;

namespace TELTATRO.Messaging.UI.Components.Model;

/// <summary>
/// Read-only wrapper around a <see cref="Saga"/> that exposes only the fields
/// needed to populate the SagaListing grid, flattened for direct binding.
/// </summary>
public class SagaForGrid
{
    private readonly Saga _inputSaga;

    /// <summary>
    /// Holds a reference to the saga, not a snapshot, so each property reads the saga's current
    /// state.
    /// </summary>
    public SagaForGrid(Saga inputSaga)
    {
        _inputSaga = inputSaga;
    }

    /// <summary>Gets the unique identifier of the saga instance.</summary>
    public Guid InstanceID => _inputSaga.InstanceID;

    /// <summary>
    /// Passes through the saga's Hangfire job identifier unchanged.
    /// </summary>
    public string HangfireID => _inputSaga.HangfireID;

    /// <summary>Gets the name of the saga workflow.</summary>
    public string SagaName => _inputSaga.SagaName;

    /// <summary>Gets the code of the tenant the saga runs for.</summary>
    public string TenantCode => _inputSaga.TenantCode;

    /// <summary>Gets the date and time the saga instance was created.</summary>
    public DateTime DateCreated => _inputSaga.DateCreated;

    /// <summary>Gets the tags associated with the saga instance.</summary>
    public string Tags => _inputSaga.Tags;

    /// <summary>
    /// Gets a value indicating whether the saga is on its success track.
    /// </summary>
    public bool IsOnSuccessTrack => _inputSaga.IsOnSuccessTrack;

    /// <summary>Gets the total number of tasks in the saga workflow.</summary>
    public int TaskCount => _inputSaga.TaskCount;

    /// <summary>
    /// Both counts are read as they are and are not checked against TaskCount.
    /// </summary>
    public int DoneTaskCount => _inputSaga.DoneTaskCount;

    /// <summary>
    /// Read from the saga as it is; it is not computed from TaskCount and DoneTaskCount here.
    /// </summary>
    public int PendingTaskCount => _inputSaga.PendingTaskCount;

    /// <summary>Gets the command name of the current task, or <c>null</c> if there is no current task.</summary>
    public string? CurrentTaskName => _inputSaga.CurrentTask?.CommandName;

    /// <summary>Gets the number of the current task, or <c>null</c> if there is no current task.</summary>
    public int? CurrentTaskNumber => _inputSaga.CurrentTask?.TaskNumber;

    /// <summary>Gets the status of the current task, or <c>null</c> if there is no current task.</summary>
    public WorkflowTaskStatus? CurrentTaskStatus => _inputSaga.CurrentTask?.Status;
}

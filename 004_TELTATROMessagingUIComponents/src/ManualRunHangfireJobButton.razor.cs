/*
 * Renders a Blazor button that enqueues a Hangfire job of type TJob for one tenant and workflow,
 * then polls that job every 15 seconds to decide whether the button can be clicked again. The
 * first render resolves the status and starts the timer. A click either runs the job at once or
 * opens a confirmation dialog whose Yes button unlocks only when the typed answer matches. The
 * last created job ID is the shared state: while its stored state is anything but Succeeded or
 * Failed, the button stays disabled with in-progress text.
 */
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState;
using Hangfire;
using Hangfire.States;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Syncfusion.Blazor.Popups;
using System.Linq.Expressions;

namespace TELTATRO.Messaging.UI.Components
{
    public partial class ManualRunHangfireJobButton<TJob> : ComponentBase where TJob : WaitingAckJobBase
    {
        [Inject] private Hangfire.IBackgroundJobClient _backgroundJobClient { get; set; }
        [Inject] private IHttpContextAccessor _httpContextAccessor { get; set; }
        [Parameter] public string TenantCode { get; set; }
        [Parameter] public string WorkflowName { get; set; }
        [Parameter] public string ButtonTextWhenEnabled { get; set; }
        [Parameter] public string ButtonDescription { get; set; }
        [Parameter] public bool IsConfirmationRequired { get; set; }
        [Parameter] public string ConfirmationQuestionText { get; set; }
        [Parameter] public string ConfirmationAnswerText { get; set; }
        private string CurrentButtonText { get; set; }
        private bool IsDisabled { get; set; }
        private string currentHangfireJobID { get; set; }
        /// <summary>
        /// Uses an exact, case-sensitive string comparison, so typing "yes" does not unlock an
        /// expected answer of "YES".
        /// </summary>
        private bool IsConfirmationYesDisabled => AnswerText != ConfirmationAnswerText;
        private string AnswerText { get; set; }
        private string AnswerTextPlaceholder => "Type '" + ConfirmationAnswerText + "' here";

        public ManualRunHangfireJobButton()
        {
            // The button starts disabled until the first render has checked the job status.
            CurrentButtonText = "Starting up..";
            IsDisabled = true;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            if (firstRender)
            {
                await UpdateButtonStatus();
                // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
                // UpdateButtonStatus marshals its work through InvokeAsync.
                Timer = new System.Timers.Timer { Interval = 15000 };
                Timer.Elapsed += async (object o, System.Timers.ElapsedEventArgs args) => await Timer_Elapsed(o, args);
                Timer.Start();
                if (string.IsNullOrWhiteSpace(ConfirmationAnswerText))
                {
                    // A blank answer is normalised to "", so the "" set when the dialog opens
                    // already matches and Yes is enabled immediately.
                    AnswerText = ConfirmationAnswerText = "";
                }
            }
        }

        private async Task Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The poll is skipped while no HTTP context is available.
            if (_httpContextAccessor.HttpContext == null) return;
            if (string.IsNullOrWhiteSpace(WorkflowName))
            {
                // Handed to the renderer once, as a throw on the timer's thread would end the
                // process; the renderer then ends the component, so the polling stops with it.
                Timer.Stop();
                await DispatchExceptionAsync(new ArgumentNullException(nameof(WorkflowName)));
                return;
            }
            await UpdateButtonStatus();
        }

        private async Task UpdateButtonStatus()
        {
            await InvokeAsync(async () =>
            {
                try
                {
                    // If no job has been started from this component instance, the button is
                    // enabled.
                    if (string.IsNullOrEmpty(currentHangfireJobID))
                    {
                        IsDisabled = false;
                    }
                    else
                    {
                        using var connection = Hangfire.JobStorage.Current.GetConnection();
                        // Hangfire state names: only Succeeded and Failed re-enable the button,
                        // while Enqueued, Processing or any other name keeps it disabled. A lookup
                        // that throws is caught below, leaving the button unchanged.
                        var jobState = connection.GetJobData(currentHangfireJobID).State;
                        switch (jobState)
                        {
                            case "Succeeded":
                                IsDisabled = false;
                                break;
                            case "Failed":
                                IsDisabled = false;
                                break;
                            default:
                                IsDisabled = true;
                                break;
                        }
                    }
                    CurrentButtonText = IsDisabled ? "In Progress.." : ButtonTextWhenEnabled;
                    StateHasChanged();
                }
                catch (Exception) { }
            });
        }

        private async Task TryRunWorkflow()
        {
            if (IsConfirmationRequired)
            {
                // Clears the previous answer so that an earlier confirmation does not carry over.
                AnswerText = string.Empty;
                await _dialog.ShowDialog();
            }
            else
            {
                await RunWorkflow();
            }
        }

        private async Task RunWorkflow()
        {
            // The timer is stopped so that no tick runs while the new job ID is being assigned;
            // restarting it begins a fresh 15-second interval.
            Timer.Stop();
            CurrentButtonText = "Starting job..";
            IsDisabled = true;
            StateHasChanged();
            // For example, TenantCode " T1 " and WorkflowName "Import" give "T1:Import", and a
            // null TenantCode gives ":Import".
            var tenantJobID = TenantCode?.Trim() + ":" + WorkflowName;
            // The job is created directly in the Enqueued state, and its returned ID becomes the
            // job that later polls check.
            currentHangfireJobID = _backgroundJobClient.Create<TJob>(x => x.Execute(WorkflowName, TenantCode, tenantJobID, null, null, null), new EnqueuedState());
            Timer.Start();
        }

        public System.Timers.Timer Timer { get; set; }

        private async Task ConfirmationYes(object e)
        {
            // The dialog is closed before the job is enqueued.
            await _dialog.HideAsync();
            await RunWorkflow();
        }

        private async Task ConfirmationNo(object e)
        {
            await _dialog.HideAsync();
        }

        private SfDialog _dialog;
    }
}

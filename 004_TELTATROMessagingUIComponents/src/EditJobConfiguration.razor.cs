using Microsoft.AspNetCore.Components;
using TELTATRO.Messaging.UI.Components.Model;
using TELTATRO.Messaging.UI.Components.Validators;

namespace TELTATRO.Messaging.UI.Components;

public partial class EditJobConfiguration
{
    [Parameter] public RecurringJobConfiguration Data { get; set; }
    [Parameter] public JobConfigurationValidator Validator { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }
    [Parameter] public EventCallback<RecurringJobConfiguration> OnSaved { get; set; }

    /// <summary>Hands the edited job on only while the validator finds nothing wrong with it.</summary>
    private async Task Save()
    {
        if (Validator is { IsValid: true })
        {
            await OnSaved.InvokeAsync(Data);
        }
    }
}

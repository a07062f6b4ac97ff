using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using TELTATRO.Messaging.UI.Components.Model;
using TELTATRO.Messaging.UI.Components.Validators;

namespace TELTATRO.Messaging.UI.Components;

public partial class EditJobConfiguration
{
    [Parameter] public RecurringJobConfiguration Data { get; set; }
    [Parameter] public JobConfigurationValidator Validator { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }
    [Parameter] public EventCallback<RecurringJobConfiguration> OnSaved { get; set; }
    [CascadingParameter] private EditContext EditContext { get; set; }

    /// <summary>Validates the whole form, then hands the edited job on only while the validator finds nothing wrong with it.</summary>
    private async Task Save()
    {
        EditContext.Validate();
        if (Validator is { IsValid: true })
        {
            await OnSaved.InvokeAsync(Data);
        }
    }
}

/*
 * Validates the TenantCode and CronExpression fields of a RecurringJobConfiguration edited in a
 * Syncfusion grid form. It hooks into the cascading EditContext, checks a field whenever it
 * changes and checks both fields when the whole form is validated. Each check writes its result
 * twice: into a ValidationMessageStore, which IsValid reads, and to the grid through
 * Context.ShowValidationMessage. A tenant code must mean all tenants or be a catalog key, and the
 * cron field must parse and hold either one expression or one per tenant.
 */
using Syncfusion.Blazor.Grids;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using TELTATRO.Messaging.UI.Components.Model;
using NCrontab;
using TELTATRO.Common.Tenancy;

namespace TELTATRO.Messaging.UI.Components.Validators
{
    public class JobConfigurationValidator : ComponentBase
    {
        /// <summary>
        /// Holds this validator's messages in the edit context; a field's messages are cleared
        /// before it is checked again.
        /// </summary>
        private ValidationMessageStore _messageStore;

        [Inject]
        private ITenantCatalog tenantCatalog { get; set; } = null!;

        [Parameter]
        public ValidatorTemplateContext Context { get; set; }

        /// <summary>
        /// True only when the edit context holds no messages for any field, including ones added by
        /// other validators.
        /// </summary>
        public bool IsValid => !CurrentEditContext.GetValidationMessages().Any();

        [CascadingParameter]
        private EditContext CurrentEditContext { get; set; }

        protected override void OnInitialized()
        {
            // Needs the cascading EditContext, so the component must sit inside a form that
            // supplies one.
            _messageStore = new(CurrentEditContext);

            CurrentEditContext.OnValidationRequested += ValidateRequested;
            CurrentEditContext.OnFieldChanged += ValidateField;
        }

        protected void HandleValidation(FieldIdentifier identifier)
        {
            // The row being edited; the checks below read it as a RecurringJobConfiguration.
            var job = Context.Data as RecurringJobConfiguration;

            if (identifier.FieldName.Equals("TenantCode")) 
            {
                _messageStore.Clear(identifier);

                if (!job.IsForAllTenant())
                {
                    // "*" stands for every tenant; any other code must be in the catalog.
                    // Trim lets stray spaces still match a catalog key; a job stored without a
                    // code is checked as an empty one.
                    var isValid = tenantCatalog.AllTenants.ContainsKey(job.TenantCode?.Trim() ?? string.Empty);
                    if (!isValid)
                    {
                        var validationMessage = "Invalid tenant code";

                        _messageStore.Add(identifier, validationMessage);
                        // The grid is told the field name, that it failed, and the message to
                        // show.
                        Context.ShowValidationMessage.Invoke(identifier.FieldName, false, validationMessage);
                        return;
                    }
                }

                // Reached both for an all-tenants job and for a code found in the catalog.
                _messageStore.Clear(identifier);
                Context.ShowValidationMessage.Invoke(identifier.FieldName, true, string.Empty);

                return;
                    
            }

            if (identifier.FieldName.Equals("CronExpression")) 
            {
                _messageStore.Clear(identifier);
                // Empty entries are dropped, so a trailing comma adds no expression. An empty
                // field gives no expressions at all, passes every check and is marked valid.
                var cronExpressions = job.CronExpression.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach(var exp in cronExpressions) 
                {

                    // TryParse returns null instead of throwing; the first expression that fails
                    // to parse ends the check.
                    var crontabSchedule = CrontabSchedule.TryParse(exp);

                    if (crontabSchedule == null)
                    {
                        _messageStore.Add(identifier, "Invalid cron expression");
                        Context.ShowValidationMessage.Invoke(identifier.FieldName, false, "Invalid cron expression");
                        return;
                    }
                }

                // With 3 tenants, 2 or 4 expressions fail here: every tenant takes one default
                // expression or one expression each.
                if (job.IsForAllTenant() && tenantCatalog.AllTenants.Count != cronExpressions.Length && cronExpressions.Length > 1)
                {
                    var validationMessage = $"Either provide only one default expression, or {tenantCatalog.AllTenants.Count} expressions (one per tenant) comma separated";

                    _messageStore.Add(identifier, validationMessage);
                    Context.ShowValidationMessage.Invoke(identifier.FieldName, false, validationMessage);
                    return;
                }

                // A single tenant takes one expression.
                if (!job.IsForAllTenant() && cronExpressions.Length > 1)
                {
                    var validationMessage = "Provide only one expression!";

                    _messageStore.Add(identifier, validationMessage);
                    Context.ShowValidationMessage.Invoke(identifier.FieldName, false, validationMessage);
                    return;
                }


                _messageStore.Clear(identifier);
                Context.ShowValidationMessage.Invoke(identifier.FieldName, true, string.Empty);
            }    
        }
        protected void ValidateField(object editContext, FieldChangedEventArgs fieldChangedEventArgs)
        {
            // Checks only the field that changed; any field other than the two handled is ignored.
            HandleValidation(fieldChangedEventArgs.FieldIdentifier);
        }
        private void ValidateRequested(object editContext, ValidationRequestedEventArgs validationEventArgs)
        {
            // A whole-form validation request checks both fields, also when neither was edited.
            HandleValidation(CurrentEditContext.Field("TenantCode"));
            HandleValidation(CurrentEditContext.Field("CronExpression"));
        }
    }
}

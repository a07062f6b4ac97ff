/*
 * Code-behind for a grid of recurring job configurations. Row selection and command clicks set
 * SelectedRow. Saving raises OnRecordUpdated for the parent and then ends grid edit mode. A
 * "ViewTasks" command opens a dialog, and closing it resets the flag.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Grids;
using TELTATRO.Messaging.UI.Components.Model;
using Syncfusion.Blazor.Popups;
using TELTATRO.Messaging.UI.Components.Validators;

namespace TELTATRO.Messaging.UI.Components;

public partial class JobConfigurationsDataGrid
{
    private SfGrid<RecurringJobConfiguration> _grid;
    private SfDialog _sagaTasksDialog;    
    private JobConfigurationValidator _validator;

    [Parameter]
    public IList<RecurringJobConfiguration> DataSource { get; set; }

    [Parameter]
    public bool EnableJobTasksViewer { get; set; }

    public RecurringJobConfiguration SelectedRow { get; set; }

    [Parameter]
    public EventCallback<RecurringJobConfiguration> OnRecordUpdated { get; set; }

    bool _showSagaTasksDialog = false;

    public async Task SaveHandler(RecurringJobConfiguration updatedRecord)
    {
        // The parent callback is awaited before EndEditAsync, so the updated record is handed out
        // while the grid is still in edit mode.
        await OnRecordUpdated.InvokeAsync(updatedRecord);
        await _grid.EndEditAsync();
    }

    public async Task CancelHandler()
    {
        await _grid.CloseEditAsync();
    }

    public void RowSelectedHandler(RowSelectEventArgs<RecurringJobConfiguration> rowSelectEventArgs)
    {
        this.SelectedRow = rowSelectEventArgs.Data;
    }

    public void CommandClickedHandler(CommandClickEventArgs<RecurringJobConfiguration> commandClickEventArgs)
    {
        // Edit clicks only record the row and return, so the ViewTasks check below never runs for
        // them.
        if(commandClickEventArgs.CommandColumn.Type == CommandButtonType.Edit)
        {
            SelectedRow = commandClickEventArgs.RowData;
            return;
        }

        if(commandClickEventArgs.CommandColumn.ID == "ViewTasks")
        {
            SelectedRow = commandClickEventArgs.RowData;
            this._showSagaTasksDialog = true;
        }
    }

    private async Task CloseSagaTasksDialog()
    {
        await _sagaTasksDialog.HideAsync();
        // The flag is cleared only after HideAsync completes.
        this._showSagaTasksDialog = false;
    }
}

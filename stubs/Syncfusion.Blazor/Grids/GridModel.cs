// Stand-in for the Syncfusion Blazor components: the grid's option, event and enum types that the callers use.
namespace Syncfusion.Blazor.Grids;

public enum EditMode
{
    Normal,
    Dialog,
}

public enum ColumnType
{
    None,
    String,
    Number,
    Boolean,
    Date,
}

public enum CommandButtonType
{
    None,
    Edit,
}

public class CommandButtonOptions
{
    public string IconCss { get; set; }
    public string CssClass { get; set; }
}

public class CommandClickEventArgs<TValue>
{
    public GridCommandColumn CommandColumn { get; init; }
    public TValue RowData { get; init; }
}

public class RowSelectEventArgs<TValue>
{
    public TValue Data { get; init; }
}

/// <summary>What the edit dialog's validator works on: the edited row, and the call that shows a field's result.</summary>
public class ValidatorTemplateContext
{
    public ValidatorTemplateContext(object data, Action<string, bool, string> showValidationMessage)
    {
        Data = data;
        ShowValidationMessage = showValidationMessage;
    }

    public object Data { get; }

    /// <summary>Field name, whether it is valid, and the message to show when it is not.</summary>
    public Action<string, bool, string> ShowValidationMessage { get; }
}

/// <summary>What the grid's parts register with.</summary>
internal interface IGrid
{
    void Add(GridColumn column);
    void Remove(GridColumn column);
    void Set(object settings);
    void LayoutChanged();
}

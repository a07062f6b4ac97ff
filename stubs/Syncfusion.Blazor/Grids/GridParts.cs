// Stand-in for the Syncfusion Blazor components: the declarative parts of a grid. Each registers with the grid that
// encloses it and renders nothing of its own; the grid draws them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Grids;

public class GridColumns : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

public class GridColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGrid Grid { get; set; }

    [Parameter] public string Field { get; set; }
    [Parameter] public string HeaderText { get; set; }
    [Parameter] public bool IsPrimaryKey { get; set; }
    [Parameter] public bool AllowEditing { get; set; } = true;
    [Parameter] public bool AllowFiltering { get; set; } = true;
    [Parameter] public bool ShowInColumnChooser { get; set; } = true;
    [Parameter] public string Width { get; set; }
    [Parameter] public string Format { get; set; }
    [Parameter] public ColumnType Type { get; set; }
    [Parameter] public RenderFragment<object> Template { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    internal List<GridCommandColumn> Commands { get; } = new();

    protected override void OnInitialized() => Grid.Add(this);

    /// <summary>The commands inside register with this column.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<GridColumn>>(0);
        builder.AddAttribute(1, "Value", this);
        builder.AddAttribute(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }

    /// <summary>The field's value, formatted with Format when it has one.</summary>
    internal string Display(object row)
    {
        // A dotted Field such as "Customer.Name" matches no property in this stub and shows empty,
        // whereas the library follows such complex-binding paths into nested objects.
        var value = Field == null ? null : row?.GetType().GetProperty(Field)?.GetValue(row);
        return Format != null && value is IFormattable formattable ? formattable.ToString(Format, null) : value?.ToString();
    }

    internal string Style => Width == null ? null : $"width:{(Width.All(char.IsDigit) ? Width + "px" : Width)}";

    public void Dispose() => Grid.Remove(this);
}

public class GridCommandColumns : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

public class GridCommandColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal GridColumn Column { get; set; }
    [CascadingParameter] internal IGrid Grid { get; set; }

    [Parameter] public CommandButtonType Type { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string ID { get; set; }
    [Parameter] public CommandButtonOptions ButtonOption { get; set; }

    protected override void OnInitialized()
    {
        Column.Commands.Add(this);
        Grid.LayoutChanged();
    }

    public void Dispose()
    {
        Column.Commands.Remove(this);
        Grid.LayoutChanged();
    }
}

public class GridEvents<TValue> : ComponentBase
{
    [CascadingParameter] internal IGrid Grid { get; set; }

    [Parameter] public EventCallback<CommandClickEventArgs<TValue>> CommandClicked { get; set; }
    [Parameter] public EventCallback<RowSelectEventArgs<TValue>> RowSelected { get; set; }

    protected override void OnInitialized() => Grid.Set(this);
}

/// <summary>Dialog editing: the edit form's template, its validator and its footer.</summary>
public class GridEditSettings : ComponentBase
{
    [CascadingParameter] internal IGrid Grid { get; set; }

    [Parameter] public EditMode Mode { get; set; }
    [Parameter] public bool AllowEditing { get; set; }
    [Parameter] public bool AllowAdding { get; set; }
    [Parameter] public bool AllowDeleting { get; set; }
    [Parameter] public RenderFragment<object> Validator { get; set; }
    [Parameter] public RenderFragment<object> Template { get; set; }
    [Parameter] public RenderFragment<object> FooterTemplate { get; set; }

    protected override void OnInitialized() => Grid.Set(this);
}

public class GridTemplates : ComponentBase
{
    [CascadingParameter] internal IGrid Grid { get; set; }

    /// <summary>Shown under a row that the user expands.</summary>
    [Parameter] public RenderFragment<object> DetailTemplate { get; set; }

    protected override void OnInitialized() => Grid.Set(this);
}

// Stand-in for the Syncfusion Blazor components: the parts of a card, as plain HTML.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Cards;

public class CardHeader : ComponentBase
{
    [Parameter] public string Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "e-card-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "e-card-header-caption");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "e-card-header-title");
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class CardContent : ComponentBase
{
    [Parameter] public string Content { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "e-card-content");
        builder.AddContent(2, Content);
        builder.CloseElement();
    }
}

public class CardFooter : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "e-card-actions");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}

public class CardFooterContent : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

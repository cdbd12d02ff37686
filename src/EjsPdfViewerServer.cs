/*
 * Renders the viewer's markup in order: a license component, a hidden div whose id is this
 * component's ID, and a cascading value that passes this instance down to any nested child
 * content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.EJ2.Blazor.Internal;

namespace Syncfusion.EJ2.Blazor.PdfViewerServer
{
    public class EjsPdfViewerServer : PdfViewerComponent
    {
        protected override string jsProperty { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The numeric arguments are render-tree sequence numbers, which Blazor uses to diff
            // renders, so they stay fixed literals in increasing order.
            builder.OpenComponent<SyncfusionLicense>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\r\n\r\n");

            // Hidden placeholder element for the PDF Viewer component
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "id", this.ID);
            builder.AddAttribute(4, "class", "e-blazor-hidden");
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n\r\n");

            // Nested components get this instance by declaring a cascading parameter of this exact
            // type.
            builder.OpenComponent<CascadingValue<EjsPdfViewerServer>>(6);
            builder.AddAttribute(7, "Value", this);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.AddMarkupContent(9, "\r\n    ");
                childBuilder.AddContent(10, ChildContent);
                childBuilder.AddMarkupContent(11, "\r\n");
            }));
            builder.CloseComponent();
        }
    }
}

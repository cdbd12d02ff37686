// Stand-in for the component maker's base of the viewer component.
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Syncfusion.EJ2.Blazor.PdfViewer
{
    public class PdfViewerBase : ComponentBase
    {
        [Parameter]
        public string ID { get; set; }

        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Inject]
        protected IJSRuntime jsRuntime { get; set; }

        protected string nameSpace = "PdfViewer";

        protected virtual string jsProperty { get; set; }
    }
}

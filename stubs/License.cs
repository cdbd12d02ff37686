// Stand-in for the component maker's licence component: no key is registered, so it always refuses.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.EJ2.Blazor.Internal
{
    public class SyncfusionLicense : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddContent(0, "No licence key is registered.");
        }
    }
}

// The host's part: renders the viewer, and plays the browser, sending one JSON request a line from standard input.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Syncfusion.EJ2.Blazor.PdfViewerServer;

namespace Example
{
    /// <summary>
    /// Answers every script call by writing it to standard output as one JSON line of identifier
    /// and arguments; no script is run.
    /// </summary>
    public class Browser : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { identifier, args }));
            // default here is a completed ValueTask holding default(TValue), so a caller awaiting
            // a result gets null or zero.
            return default;
        }

        /// <summary>
        /// The cancellation token is ignored.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args)
        {
            return InvokeAsync<TValue>(identifier, args);
        }
    }

    public class Page : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture when Page renders; Main reads it for every input line, so
        /// that render must happen first.
        /// </summary>
        public static EjsPdfViewerServer Viewer;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EjsPdfViewerServer>(0);
            builder.AddAttribute(1, "ID", "pdfviewer");
            builder.AddComponentReferenceCapture(2, viewer => Viewer = (EjsPdfViewerServer)viewer);
            builder.CloseComponent();
        }
    }

    public static class Program
    {
        public static async Task Main()
        {
            // Browser is registered as the IJSRuntime, so script calls made through the injected
            // runtime go to standard output.
            ServiceProvider services = new ServiceCollection().AddMemoryCache().AddSingleton<IJSRuntime, Browser>().BuildServiceProvider();
            HtmlRenderer renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
            // Components must be rendered on the renderer's dispatcher; the page's HTML is printed
            // once, before any request is read.
            Console.WriteLine(await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<Page>()).ToHtmlString()));
            string line;
            // Reading stops at end of input; a malformed line or a failing request writes only its
            // message to standard error, and the next line is then read.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Page.Viewer.GetPDFInfo(JsonSerializer.Deserialize<Dictionary<string, object>>(line));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }
    }
}

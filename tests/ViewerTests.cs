/*
 * Tests drive the viewer component through bUnit. The constructor registers a memory cache, sets
 * loose script interop so calls that were not set up still succeed, renders the viewer with an ID
 * and child content, and loads sample.pdf as document "doc1". Each test sends a request through
 * Ask, which reads the arguments of the latest ejsInterop.ioSuccessHandler call. Answer, Status,
 * Json and PngWidth then unpack that reply. The expected values assume sample.pdf has two pages of
 * 612×792 and 300×400 points, page text, a bookmark, two annotations and one text field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.Blazor.PdfViewerServer;
using Xunit;

namespace PdfViewerServer.Tests
{
    public class ViewerTests : BunitContext
    {
        /// <summary>
        /// Resolved against the working directory when each test instance is built.
        /// </summary>
        private readonly string sample = Path.GetFullPath("sample.pdf");
        private readonly IRenderedComponent<EjsPdfViewerServer> viewer;

        public ViewerTests()
        {
            // Register the cache before Render, since rendering resolves the component's services
            // from this container.
            Services.AddMemoryCache();
            JSInterop.Mode = JSRuntimeMode.Loose;
            viewer = Render<EjsPdfViewerServer>(parameters => parameters.Add(p => p.ID, "pdfviewer").AddChildContent("<p>child</p>"));
            // Every test starts with doc1 already loaded from the sample by path.
            Ask("action", "Load", "document", sample, "isFileName", "true");
        }

        /// <summary>
        /// Arguments come as key, value pairs, so an odd count runs past the array. Every request
        /// gets documentId "doc1" first, and a later pair with the same key replaces it.
        /// </summary>
        private IReadOnlyList<object> Ask(params string[] pairs)
        {
            Dictionary<string, object> request = new Dictionary<string, object> { { "documentId", "doc1" } };
            for (int i = 0; i < pairs.Length; i += 2)
            {
                request[pairs[i]] = pairs[i + 1];
            }
            viewer.Instance.GetPDFInfo(request);
            return JSInterop.Invocations["ejsInterop.ioSuccessHandler"].Last().Arguments;
        }

        private object Answer(params string[] pairs)
        {
            // The fourth argument of the success call carries the reply.
            return Ask(pairs)[3];
        }

        private string Status(params string[] pairs)
        {
            // Error replies such as a missing file come as a string dictionary read at StatusText.
            return ((Dictionary<string, string>)Answer(pairs))["StatusText"];
        }

        private JToken Json(params string[] pairs)
        {
            return JToken.Parse((string)Answer(pairs));
        }

        /// <summary>
        /// A PNG begins with an 8-byte signature, then the IHDR length and type of 4 bytes each, so
        /// the width is the big-endian integer in bytes 16 to 19; for example bytes 0, 0, 1, 144
        /// give 256 + 144 = 400. The data URL is split at its comma to reach the base64 part.
        /// </summary>
        private static int PngWidth(JToken dataUrl)
        {
            byte[] png = Convert.FromBase64String(((string)dataUrl).Split(',')[1]);
            return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        }

        [Fact]
        public void RendersTheLicenceThePlaceholderAndTheChildContentWithTheViewer()
        {
            Assert.Contains("No licence key is registered.", viewer.Markup);
            // The selector requires a div with id pdfviewer that also carries the e-blazor-hidden
            // class.
            viewer.Find("div#pdfviewer.e-blazor-hidden");
            var cascade = viewer.FindComponent<CascadingValue<EjsPdfViewerServer>>();
            // The viewer cascades itself to its child content, and the child paragraph is found
            // inside that cascade.
            Assert.Same(viewer.Instance, cascade.Instance.Value);
            cascade.Find("p");
        }

        [Fact]
        public void OpensADocumentByPath()
        {
            string info = "{\"pageCount\":2,\"pageSizes\":[{\"width\":612.0,\"height\":792.0},{\"width\":300.0,\"height\":400.0}]}";
            Assert.Equal(info, Answer("action", "Load", "document", sample, "isFileName", "true"));
            Assert.Equal(info, Answer("action", "VirtualLoad", "document", sample, "isFileName", "true"));
            // Both a missing file and a path climbing out with ".." are answered with the same
            // status text.
            Assert.Equal("File Does not Exist", Status("action", "Load", "document", "missing.pdf", "isFileName", "true"));
            Assert.Equal("File Does not Exist", Status("action", "Load", "document", "../../../sample.pdf", "isFileName", "true"));
        }

        [Fact]
        public void OpensADocumentFromData()
        {
            string data = Convert.ToBase64String(File.ReadAllBytes(sample));
            // With isFileName false, the document value is the file's bytes in base64.
            Assert.Equal(2, (int)Json("action", "Load", "document", data, "isFileName", "false")["pageCount"]);
        }

        [Fact]
        public void ShowsAndSearchesAPage()
        {
            JToken page = Json("action", "RenderPdfPages", "pageNumber", "2");
            // A PDF point is 1/72 inch, so the 300-point page at 96 dpi gives 300 / 72 × 96 = 400
            // pixels.
            Assert.Equal(400, PngWidth(page["image"]));
            Assert.Equal(300.0, (double)page["width"]);
            Assert.Equal("Second page text", (string)page["text"]);
            Assert.Equal("First page text", (string)Json("action", "Search", "pageNumber", "1")["text"]);
        }

        [Fact]
        public void MakesAThumbnailOfEachPage()
        {
            // At 12 dpi, 612 points give 612 / 72 × 12 = 102 pixels and 300 points give 50.
            Assert.Equal(new[] { 102, 50 }, Json("action", "RenderThumbnailImages").Select(PngWidth));
        }

        [Fact]
        public void PrintsAPageAtPrintSize()
        {
            // At 300 dpi, the 612-point first page gives 612 / 72 × 300 = 2550 pixels.
            Assert.Equal(2550, PngWidth(Json("action", "PrintImages", "pageNumber", "1")["image"]));
        }

        [Fact]
        public void ListsTheBookmarks()
        {
            Assert.Equal("[{\"title\":\"Chapter two\",\"pageNumber\":2}]", Answer("action", "Bookmarks"));
        }

        [Fact]
        public void ListsOnlyTheAnnotationsThatHaveComments()
        {
            string comments = "[{\"pageNumber\":1,\"type\":\"Text\",\"author\":\"Ann Lee\",\"comment\":\"Check this line\"}]";
            // Of the Text and Widget annotations, only the one with a comment is listed.
            Assert.Equal(comments, Answer("action", "RenderAnnotationComments"));
        }

        [Fact]
        public void ExportsAndImportsAnnotations()
        {
            string exported = (string)Answer("action", "ExportAnnotations");
            Assert.Equal(new[] { "Text", "Widget" }, JToken.Parse(exported).Select(annotation => (string)annotation["type"]));
            string file = "annotations.json";
            // The export is written to the working directory so that the import can read it back
            // by name and return the same JSON.
            File.WriteAllText(file, exported);
            Assert.Equal(exported, Answer("action", "ImportAnnotations", "fileName", file));
            Assert.Equal("File Does not Exist", Status("action", "ImportAnnotations", "fileName", "missing.json"));
            Assert.Equal("File Does not Exist", Status("action", "ImportAnnotations", "fileName", "../../../sample.pdf"));
        }

        [Fact]
        public void ExportsTheFormFields()
        {
            Assert.Equal("{\"name\":\"Alice\"}", Answer("action", "ExportFormFields"));
        }

        [Fact]
        public void ImportsValuesForTheDocumentsFieldsOnly()
        {
            // "other" is not a field of the document, so it is dropped, while "name" takes the
            // imported value.
            Assert.Equal("{\"name\":\"Bob\"}", Answer("action", "ImportFormFields", "formFields", "{\"name\":\"Bob\",\"other\":\"x\"}"));
        }

        [Fact]
        public void DownloadsTheDocument()
        {
            Assert.Equal("data:application/pdf;base64," + Convert.ToBase64String(File.ReadAllBytes(sample)), Answer("action", "Download"));
        }

        [Fact]
        public void UnloadRemovesTheDocumentFromTheCache()
        {
            Assert.Null(Answer("action", "Unload"));
            // The cache checked here is the one registered in the constructor.
            Assert.False(Services.GetRequiredService<IMemoryCache>().TryGetValue("doc1", out _));
        }

        [Fact]
        public void AnswersTheElementThatAsked()
        {
            // With no elementId in the request, the reply is addressed to the component's ID.
            Assert.Equal("pdfviewer", Ask("action", "Unload")[0]);
            Assert.Equal("thumbnails", Ask("action", "Unload", "elementId", "thumbnails")[0]);
        }

        [Fact]
        public void ReportsErrorsToTheBrowser()
        {
            // In strict mode only throwError is set up, and the unload request ends in an error
            // that is passed to throwError with the prefixed message checked below.
            JSInterop.Mode = JSRuntimeMode.Strict;
            JSInterop.Setup<object>("ejsInterop.throwError");
            Ask("action", "Unload");
            var error = (ErrorMessage)JSInterop.Invocations["ejsInterop.throwError"].Last().Arguments[0];
            Assert.StartsWith("PdfViewer - #pdfviewer - Method methodcall had internal server error \n", error.Message);

            // The inner exception comes from a real failing read, so it has a stack trace to
            // compare.
            Exception inner = Assert.ThrowsAny<Exception>(() => File.ReadAllBytes("missing.pdf"));
            Syncfusion.EJ2.Blazor.PdfViewerServer.JSInterop.LogError<object>(JSInterop.JSRuntime, new Exception("outer", inner), "prefix: ");
            error = (ErrorMessage)JSInterop.Invocations["ejsInterop.throwError"].Last().Arguments[0];
            // LogError reports the inner exception's message after the prefix, and its stack
            // trace, rather than those of the outer one.
            Assert.Equal("prefix: " + inner.Message, error.Message);
            Assert.Equal(inner.StackTrace, error.Stack);
        }
    }
}

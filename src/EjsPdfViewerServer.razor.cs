/*
 * Serves PDF viewer requests from the browser. Script calls GetPDFInfo with a dictionary of
 * request values, which it flattens to strings, dispatches on the action value to a ViewerBase
 * method, and sends the result back through JSInterop.InvokeJS to a script success handler. A new
 * ViewerBase, and inside it a new renderer, is built for each request around the injected memory
 * cache, so anything that must outlive one call has to sit in that shared cache. Script-call
 * failures are reported to the browser through LogError as an ErrorMessage.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.JSInterop;
////Component referene
using Syncfusion.EJ2.Blazor.PdfViewer;
//referencing PDF viewer documents
using Syncfusion.EJ2.PdfViewer;
//Referencing Json converter
using Newtonsoft.Json;
//Referencing System.IO for File input/output
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Syncfusion.EJ2.Blazor.PdfViewerServer
{
    public static class JSInterop
    {
        /// <summary>
        /// The script function receives id, nameSpace, action, jsonObject in that order, which
        /// differs from this method's parameter order; on any exception a prefix naming the
        /// namespace and id is built and the result of the error-reporting call is returned
        /// instead.
        /// </summary>
        public static async ValueTask<T> InvokeJS<T>(IJSRuntime jsRuntime, string id, string nameSpace, object jsonObject, string action)
        {
            try
            {
                return await jsRuntime.InvokeAsync<T>("ejsInterop.ioSuccessHandler", id, nameSpace, action, jsonObject);
            }
            catch (Exception e)
            {
                string message = nameSpace + " - #" + id + " - Method methodcall had internal server error \n";
                return await LogError<T>(jsRuntime, e, message);
            }
        }

        /// <summary>
        /// When an inner exception exists, its message and stack replace the outer ones, keeping
        /// only the prefix; if starting the script call throws, the catch returns
        /// default(ValueTask&lt;T&gt;), which is already completed with default(T).
        /// </summary>
        public static ValueTask<T> LogError<T>(IJSRuntime jsRuntime, Exception e, string message = "")
        {
            try
            {
                var ErrorMsg = new ErrorMessage();
                ErrorMsg.Message = message + e.Message;
                ErrorMsg.Stack = e.StackTrace;
                if (e.InnerException != null)
                {
                    ErrorMsg.Message = message + e.InnerException.Message;
                    ErrorMsg.Stack = e.InnerException.StackTrace;
                }
                // Only exceptions thrown while starting this call are caught here; a failure of
                // the returned task surfaces to whoever awaits it.
                return jsRuntime.InvokeAsync<T>("ejsInterop.throwError", ErrorMsg);
            }
            catch
            {
                // Ignored if the JSRuntime doesn't exist
                return default(ValueTask<T>);
            }
        }
    }

    /// <summary>
    /// Carries error text and stack to the script error handler; the attributes set lowercase names
    /// when serialized with Newtonsoft.Json.
    /// </summary>
    public class ErrorMessage
    {
        [ JsonProperty( "message" ) ]
        public string Message { get; set; }

        [ JsonProperty( "stack" ) ]
        public string Stack { get; set; }

    }

    public class PdfViewerComponent : Syncfusion.EJ2.Blazor.PdfViewer.PdfViewerBase
    {
        /// <summary>
        /// Supplied by dependency injection and handed to every ViewerBase, it is the only state
        /// shared between requests.
        /// </summary>
        [Inject]
        private IMemoryCache m_memoryCache { get; set; }
        /// <summary>
        /// Invoked from script. Every value in obj must be non-null because ToString is called on
        /// each, and an "action" key is required or the lookup throws KeyNotFoundException.
        /// </summary>
        [Microsoft.JSInterop.JSInvokable]
        public void GetPDFInfo(Dictionary<string,object> obj)
        {
            ViewerBase controller = new ViewerBase(m_memoryCache);
            var result = obj.ToDictionary(k => k.Key, k => k.Value.ToString());
            var action = result["action"];
            // The reply targets this component's ID unless the request supplies an elementId.
            string id = this.ID;
            if (result.ContainsKey("elementId") && result["elementId"]!=null)
            {
                id = result["elementId"];
            }
            // Stays null for Unload and for any unlisted action, and that null is still sent back
            // along with the action name.
            object value = null;
            switch(action)
            {
                case "Load":
                    value = controller.Load(result);
                    break;
                case "Unload":
                    controller.Unload(result);
                    break;
                case "RenderPdfPages":
                    value = controller.RenderPdfPages(result);
                    break;
                // VirtualLoad and Search reuse Load and page rendering; the action name sent back
                // is what tells the script side which request is answered.
                case "VirtualLoad":
                    value = controller.Load(result);
                    break;
                case "Download":
                    value = controller.Download(result);
                    break;
                case "PrintImages":
                    value = controller.PrintImages(result);
                    break;
                case "Search":
                    value = controller.RenderPdfPages(result);
                    break;
                case "Bookmarks":
                    value = controller.Bookmarks(result);
                    break;
                case "RenderThumbnailImages":
                    value = controller.RenderThumbnailImages(result);
                    break;
                case "RenderAnnotationComments":
                    value = controller.RenderAnnotationComments(result);
                    break;
                case "ImportAnnotations":
                    value = controller.ImportAnnotations(result);
                    break;
                case "ExportAnnotations":
                    value = controller.ExportAnnotations(result);
                    break;
                case "ExportFormFields":
                    value = controller.ExportFormFields(result);
                    break;
                case "ImportFormFields":
                    value = controller.ImportFormFields(result);
                    break;
            }
            Syncfusion.EJ2.Blazor.PdfViewerServer.JSInterop.InvokeJS<object>(jsRuntime, id, this.nameSpace, (value), action);
        }
    }
    /// <summary>
    /// Holds only the cache; most methods build a fresh renderer over it per call, so no instance
    /// state carries between calls.
    /// </summary>
    public class ViewerBase
    {
        private IMemoryCache _cache;
        public ViewerBase(IMemoryCache memoryCache)
        {
            _cache = memoryCache;
        }
        /// <summary>
        /// Builds the document stream from either a file path or Base64 text, then returns the
        /// renderer's load result as a JSON string. "isFileName" must be present and parse as a
        /// boolean such as "true" or "False", or bool.Parse throws; without a "document" key the
        /// renderer gets an empty stream.
        /// </summary>
        public object Load(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            MemoryStream stream = new MemoryStream();
            if (jsonObject != null && jsonObject.ContainsKey("document"))
            {
                bool isFileName = bool.Parse(jsonObject["isFileName"]);
                if (isFileName)
                {
                    string documentPath = jsonObject["document"];
                    // The file is read only if the path is non-empty, inside the app folder and
                    // existing; otherwise a StatusText dictionary is returned instead of a JSON
                    // string, so callers get one of two result shapes.
                    if (!(string.IsNullOrEmpty(documentPath)) && IsInAppFolder(documentPath) && System.IO.File.Exists(documentPath))
                    {
                        byte[] bytes = System.IO.File.ReadAllBytes(documentPath);
                        stream = new MemoryStream(bytes);
                    }
                    else
                    {
                        return new Dictionary<string, string> { { "StatusText", "File Does not Exist" } };
                    }
                }
                else
                {
                    // Invalid Base64 throws FormatException here, and it is not caught in this
                    // method.
                    byte[] bytes = Convert.FromBase64String(jsonObject["document"]);
                    stream = new MemoryStream(bytes);
                }
            }
            return (JsonConvert.SerializeObject(pdfviewer.Load(stream, jsonObject)));
        }
        /// <summary>
        /// Resolves both the path and "./" against the current working directory and compares with
        /// an ordinal, case-sensitive prefix test: with working directory /app, "docs/a.pdf"
        /// becomes /app/docs/a.pdf and passes, while "../a.pdf" becomes /a.pdf and fails.
        /// </summary>
        private static bool IsInAppFolder(string path)
        {
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath("./"), StringComparison.Ordinal);
        }
        /// <summary>
        /// Asks the renderer to clear its cached data for this request; nothing is returned, so
        /// GetPDFInfo sends null back.
        /// </summary>
        public void Unload(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            pdfviewer.ClearCache(jsonObject);
        }
        /// <summary>
        /// Used for both page rendering and search requests; the result is returned as a JSON
        /// string.
        /// </summary>
        public object RenderPdfPages(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.GetPage(jsonObject)));
        }
        public object Bookmarks(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.GetBookmarks(jsonObject)));
        }
        public object RenderThumbnailImages(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.GetThumbnailImages(jsonObject)));
        }
        public object RenderAnnotationComments(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.GetAnnotationComments(jsonObject)));
        }
        /// <summary>
        /// Returns the renderer's Base64 document as is, without JSON serialization.
        /// </summary>
        public object Download(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (pdfviewer.GetDocumentAsBase64(jsonObject));
        }
        public object PrintImages(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.GetPrintImage(jsonObject)));
        }

        /// <summary>
        /// Works without the renderer. With no "fileName" key it returns an empty string, a
        /// rejected or missing path gives the StatusText dictionary, and otherwise it returns the
        /// file's raw text.
        /// </summary>
        public object ImportAnnotations(Dictionary<string,string> jsonObject)
        {
            var annotationData = string.Empty;
            if (jsonObject != null && jsonObject.ContainsKey("fileName"))
            {
                var fileName = jsonObject["fileName"];
                if (!(string.IsNullOrEmpty(fileName)) && IsInAppFolder(fileName) && System.IO.File.Exists(fileName))
                {
                    annotationData = System.IO.File.ReadAllText(fileName);
                }
                else
                {
                    return new Dictionary<string, string> { { "StatusText", "File Does not Exist" } };
                }
            }
            return annotationData;
        }

        /// <summary>
        /// Like ExportFormFields below, it returns the renderer's output unserialized, unlike the
        /// JSON-string methods.
        /// </summary>
        public object ExportAnnotations(Dictionary<string,string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (pdfviewer.GetAnnotations(jsonObject));
        }
        public object ExportFormFields(Dictionary<string, string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (pdfviewer.ExportFormFields(jsonObject));
        }
        /// <summary>
        /// The renderer's result is serialized to a JSON string before being sent back.
        /// </summary>
        public object ImportFormFields(Dictionary<string, string> jsonObject)
        {
            PdfRenderer pdfviewer = new PdfRenderer(_cache);
            return (JsonConvert.SerializeObject(pdfviewer.ImportFormFields(jsonObject)));
        }
    }
}

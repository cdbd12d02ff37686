// Stand-in for the component maker's document renderer: PdfPig reads the pages, text, outline,
// annotations and form fields, and PDFtoImage draws pages as PNG. formFields is a JSON object
// of field name to value, as ExportFormFields gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using PDFtoImage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Tokens;

namespace Syncfusion.EJ2.PdfViewer
{
    public class PdfRenderer
    {
        private IMemoryCache _cache;

        public PdfRenderer(IMemoryCache memoryCache)
        {
            _cache = memoryCache;
        }

        public object Load(MemoryStream stream, Dictionary<string, string> request)
        {
            byte[] bytes = stream.ToArray();
            using (PdfDocument document = PdfDocument.Open(bytes))
            {
                _cache.Set(request["documentId"], bytes);
                return new { pageCount = document.NumberOfPages, pageSizes = document.GetPages().Select(page => new { width = page.Width, height = page.Height }).ToList() };
            }
        }

        public void ClearCache(Dictionary<string, string> request)
        {
            _cache.Remove(request["documentId"]);
        }

        public object GetPage(Dictionary<string, string> request)
        {
            int pageNumber = int.Parse(request["pageNumber"]);
            using (PdfDocument document = Open(request))
            {
                var page = document.GetPage(pageNumber);
                return new { pageNumber, image = Image(Bytes(request), pageNumber, 96), width = page.Width, height = page.Height, text = page.Text };
            }
        }

        public object GetThumbnailImages(Dictionary<string, string> request)
        {
            byte[] bytes = Bytes(request);
            return Enumerable.Range(1, Conversion.GetPageCount(bytes)).Select(pageNumber => Image(bytes, pageNumber, 12)).ToList();
        }

        public object GetPrintImage(Dictionary<string, string> request)
        {
            int pageNumber = int.Parse(request["pageNumber"]);
            return new { pageNumber, image = Image(Bytes(request), pageNumber, 300) };
        }

        public object GetBookmarks(Dictionary<string, string> request)
        {
            using (PdfDocument document = Open(request))
            {
                document.TryGetBookmarks(out Bookmarks bookmarks);
                return (bookmarks?.GetNodes() ?? Enumerable.Empty<BookmarkNode>()).OfType<DocumentBookmarkNode>().Select(node => new { title = node.Title, pageNumber = node.PageNumber }).ToList();
            }
        }

        public object GetAnnotationComments(Dictionary<string, string> request)
        {
            return Annotations(request).Where(annotation => !string.IsNullOrEmpty((string)annotation["comment"])).ToList();
        }

        public object GetAnnotations(Dictionary<string, string> request)
        {
            return JsonSerializer.Serialize(Annotations(request));
        }

        public object ExportFormFields(Dictionary<string, string> request)
        {
            return JsonSerializer.Serialize(FormFields(request));
        }

        public object ImportFormFields(Dictionary<string, string> request)
        {
            Dictionary<string, string> values = JsonSerializer.Deserialize<Dictionary<string, string>>(request["formFields"]);
            return FormFields(request).ToDictionary(field => field.Key, field => values.ContainsKey(field.Key) ? values[field.Key] : field.Value);
        }

        public object GetDocumentAsBase64(Dictionary<string, string> request)
        {
            return "data:application/pdf;base64," + Convert.ToBase64String(Bytes(request));
        }

        private byte[] Bytes(Dictionary<string, string> request)
        {
            return _cache.Get<byte[]>(request["documentId"]);
        }

        private PdfDocument Open(Dictionary<string, string> request)
        {
            return PdfDocument.Open(Bytes(request));
        }

        private static string Image(byte[] bytes, int pageNumber, int dpi)
        {
            MemoryStream png = new MemoryStream();
            Conversion.SavePng(png, bytes, pageNumber - 1, null, new RenderOptions(Dpi: dpi));
            return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
        }

        private List<Dictionary<string, object>> Annotations(Dictionary<string, string> request)
        {
            using (PdfDocument document = Open(request))
            {
                return document.GetPages().SelectMany(page => page.GetAnnotations().Select(annotation => new Dictionary<string, object>
                {
                    { "pageNumber", page.Number },
                    { "type", annotation.Type.ToString() },
                    { "author", annotation.AnnotationDictionary.TryGet(NameToken.T, out StringToken author) ? author.Data : null },
                    { "comment", annotation.Content }
                })).ToList();
            }
        }

        private Dictionary<string, string> FormFields(Dictionary<string, string> request)
        {
            using (PdfDocument document = Open(request))
            {
                if (!document.TryGetForm(out AcroForm form))
                {
                    return new Dictionary<string, string>();
                }
                return form.GetFields().ToDictionary(field => field.Information.PartialName, field => field is AcroTextField text ? text.Value : null);
            }
        }
    }
}

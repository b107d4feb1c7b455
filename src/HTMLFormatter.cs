/*
 * Answers text/html by writing the result as indented JSON inside a pre element of a small UTF-8
 * page. It never reads request bodies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BxServiceBroker
{
    /// <summary>Answers text/html with the result as a plain HTML page, so a browser shows it.</summary>
    public class HTMLFormatter : MediaTypeFormatter
    {
        public HTMLFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
        }

        public override bool CanReadType(Type type)
        {
            return false;
        }

        public override bool CanWriteType(Type type)
        {
            return true;
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            // Encoding keeps characters such as < and & in the JSON from being read as markup.
            string body = WebUtility.HtmlEncode(JsonConvert.SerializeObject(value, Formatting.Indented));
            // The title is the declared type's short name, for example StatusInfo for
            // api/admin_status but "List`1" for the statistics list.
            byte[] page = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + type.Name
                + "</title></head><body><pre>" + body + "</pre></body></html>\n");
            return writeStream.WriteAsync(page, 0, page.Length);
        }
    }
}

/*
 * Prefixes the body of each response from the inner handler with an XML declaration and relabels
 * it as text/xml.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http.Headers;

namespace BxServiceBroker
{
    public class AppendPagerHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return base.SendAsync(request, cancellationToken).ContinueWith(task =>
            {
                // Result blocks inside the continuation, and a faulted inner send rethrows here
                // wrapped in an AggregateException.
                var response = task.Result;
                var content = response.Content.ReadAsStringAsync().Result;
                string r = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>" + content;
                // The replacement StringContent drops the original content headers, so the media
                // type is set again on the next line, without a charset.
                response.Content = new StringContent(r);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
                return response;
            }
            );
        }
    }
}

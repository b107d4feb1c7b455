// Stand-in for the maker's library BxLibCore: only what the broker calls.
// TXStringEncoder here is the stand-in's own reversible encoding: Base64 of the UTF-8 text
// reversed: `printf secret | rev | base64` gives "dGVyY2Vz", so "*ENC*dGVyY2Vz" stands for "secret".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BxLibCore
{
    public static class BxCoreUtility
    {
        public static bool UseDebugWriteLine;
    }

    public static class RESTLib
    {
        /// <summary>GET of url; returns the body of whatever answers (no redirects followed), throws when nothing answers.</summary>
        public static string HttpGet(string url, bool followRedirects, string username, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = followRedirects;
            request.Timeout = 10000;
            if (username != null)
                request.Credentials = new NetworkCredential(username, password);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException x) when (x.Response != null)
            {
                response = (HttpWebResponse)x.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    public static class TXStringEncoder
    {
        public static string Decode(string encoded)
        {
            return new string(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Reverse().ToArray());
        }
    }
}

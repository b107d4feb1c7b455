/*
 * Message handler in front of the self-hosted Web API pipeline. A request whose path does not
 * start with /api/ gets a redirect to the admin page. For an API request, the handler fills three
 * request properties (database, user, access token) from a Basic Authorization header and sets the
 * current principal. It then passes the request to the inner handler on a dedicated long-running
 * thread. On the way back, a failed response is logged through the RequestLogger, and a successful
 * one is wrapped in CompressedContent when the client sent Accept-Encoding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Threading;
using System.Net;
using System.Linq;
using Microsoft.Practices.Unity;
using BxServiceBrokerWebAPIBase;
using NLog;

namespace BxServiceBroker
{
    public class BasicAuthenticationMessageHandler : DelegatingHandler
    {
        /// <summary>
        /// Resolved once in the constructor and used here only to log non-success responses.
        /// </summary>
        protected RequestLogger myRequestLogger;
        protected IModuleManager myModuleManager;

        public static string LOGINPAGE = @"admin\index.html";
        /// <summary>
        /// Relative target of the redirect sent for every non-API request.
        /// </summary>
        public static string ADMINPAGE = @"admin\admin.html";

        #region ServerAddressForWelcomePage

        public static List<string> ServerAddressesForWelcomePage = new List<string>();

        #endregion

        #region Logger

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// IModuleManager must be registered in the container, since Unity cannot construct an
        /// interface on its own.
        /// </summary>
        public BasicAuthenticationMessageHandler(IUnityContainer container)
        {
            myRequestLogger = container.Resolve<RequestLogger>();
            myModuleManager = container.Resolve<IModuleManager>();
        }

        #region SendAsync Core

        private const string WWWAuthenticateHeader = "WWW-Authenticate";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The test is on the path only and is case-sensitive, so "/API/x" takes the redirect
            // branch.
            if (request.RequestUri.AbsolutePath.StartsWith("/api/"))
            {
                // All checkings will be handled by ServiceModule
            }
            else
            {
                // Resource accesses
                return Task<HttpResponseMessage>.Factory.StartNew(() =>
                {
                    // The response is created as 401 and then turned into a 302, and the relative
                    // ADMINPAGE value goes into Location as it stands.
                    var response = request.CreateResponse(HttpStatusCode.Unauthorized);
                    response.StatusCode = HttpStatusCode.Redirect;
                    response.Headers.Location = new Uri(ADMINPAGE, UriKind.Relative);
                    return response;
                });
            }

            // The keys are added before any parsing, so downstream code always finds all three,
            // left empty when the header is missing or unusable; Add throws if a key is already
            // present.
            request.Properties.Add("BX_DATABASE", "");
            request.Properties.Add("BX_USER", "");
            request.Properties.Add("BX_ACCESSTOKEN", "");

            // A header that is present but cannot be parsed leaves the properties empty and the
            // current principal untouched.
            if (request.Headers.Authorization != null)
            {
                    var credentials = ExtractCredentials(request.Headers.Authorization);

                    if (credentials != null && ValidateUser(credentials))
                    {
                        // Create authN principal...
                        var identity = new GenericIdentity(credentials.Username, "Basic");
                        var principal = new GenericPrincipal(identity, new string[] { }); // no roles :P

                        string database = "";
                        string company = "";
                        string username = credentials.Username;

                        // USING backslash for extracting db info
                        if (credentials.Username.Contains('\\'))
                        {
                            string[] itms = credentials.Username.Split(new char[] { '\\' });
                            if (itms[0].Contains('@'))
                            {
                                string[] itms2 = itms[0].Split(new char[] { '@' });
                                company = itms2[0];
                                database = itms2[1];
                            }
                            else
                            {
                                database = itms[0];
                            }
                            username = itms[1];
                        }

                        request.Properties["BX_DATABASE"] = database;
                        request.Properties["BX_USER"] = username;
                        // The company part is stored under the BX_ACCESSTOKEN key.
                        request.Properties["BX_ACCESSTOKEN"] = company;

                        Thread.CurrentPrincipal = principal;

                        // NO AUTH REQUIRED HERE
                    }
            }
            else
            {
                // Dummy identification
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("test", "Basic"), new string[] { });
            }

            // Run on a thread of its own: under Mono the self-host calls here from a delegate callback
            // on a pool thread, where Thread.Interrupt and Abort wait until the callback returns, so
            // a kill would never reach the action. The body is buffered first, so that parameter
            // binding and the invoker's LOGCOMMDATA input log both read it.
            return Task.Factory.StartNew(() => { request.Content?.LoadIntoBufferAsync().Wait(); return base.SendAsync(request, cancellationToken); }, cancellationToken,
                TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap().ContinueWith(responseToCompleteTask =>
            {
                // Result on the unwrapped task rethrows an inner fault as an AggregateException;
                // with NotOnCanceled, a cancelled send cancels this continuation instead.
                var response = responseToCompleteTask.Result;

                // A non-success response is logged and returned without compression.
                if (!response.IsSuccessStatusCode)
                {
                    // OUTPUT EXCEPTION MESSAGES
                    myRequestLogger.LogError(request, response);
                    return response;
                }

                // Response content compression...
                if (response.RequestMessage.Headers.AcceptEncoding != null &&
                    response.RequestMessage.Headers.AcceptEncoding.Count > 0)
                {
                    // Only the first Accept-Encoding entry is used and quality values are ignored,
                    // e.g. "gzip, deflate" selects gzip.
                    var encodingType =
                        response.RequestMessage.Headers.AcceptEncoding.First().Value;

                    if (response.Content != null && encodingType != null)
                        response.Content = new CompressedContent(response.Content, encodingType);
                }

                return response;
            },
            TaskContinuationOptions.NotOnCanceled);
        }

        #endregion

        #region ValidateUser

        bool ValidateUser(Credentials credentials)
        {
            return true;
        }

        #endregion

        #region ExtractCredentials

        /// <summary>
        /// Returns null, after logging, for a missing header, for a scheme other than exactly
        /// "Basic" (case-sensitive), or for any decoding error such as a null parameter, bad Base64
        /// or no colon. Otherwise it decodes the Base64 as ISO-8859-1 and splits on ':', so "u:p:q"
        /// yields password "p".
        /// </summary>
        Credentials ExtractCredentials(AuthenticationHeaderValue authHeader)
        {
            try
            {
                // Extract credentials
                if (authHeader == null)
                {
                    _logger.Debug("BasicAuthenticationMessageHandler.ExtractCredentials: auth header is null, returning null");
                    return null;
                }

                if (authHeader.Scheme != "Basic")
                {
                    _logger.Debug(string.Format("BasicAuthenticationMessageHandler.ExtractCredentials: unsupported scheme {0}), returning null", authHeader.Scheme));
                    return null;
                }

                var encodedCreds = authHeader.Parameter.Trim();
                var encoding = Encoding.GetEncoding("iso-8859-1");
                var usernamePassword = encoding.GetString(Convert.FromBase64String(encodedCreds));

                var splitedStr = usernamePassword.Split(":".ToCharArray());

                var username = splitedStr[0];
                var password = splitedStr[1];

                return new Credentials { Username = username, Password = password };
            }
            catch (Exception exc)
            {
                _logger.Error("BasicAuthenticationMessageHandler.ExtractCredentials: Cannot extract credentials.", exc);

                return null;
            }
        }

        /// <summary>
        /// Holds the decoded user name and password for one request.
        /// </summary>
        class Credentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        #endregion

        #region set cookie

        public const string COOKIE_ADMINPASS = "BXADMINPWD";

        #endregion
    }
}

/*
 * Tests how the in-process broker starts and serves requests: defaults added to its configuration,
 * module status and hook calls, JSON, HTML and gzip answers, error headers, redirects outside the
 * API, and a separate process whose module is missing. Most tests use the shared fixture; the last
 * starts its own broker process with its own data folder and port.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using BxTestModule;
using Xunit;

namespace BxServiceBroker.Tests
{
    [Collection("Broker")]
    public class StartAndServeTests
    {
        private readonly BrokerFixture broker;

        public StartAndServeTests(BrokerFixture broker)
        {
            this.broker = broker;
        }

        [Fact]
        public void StartRegistersDefaultsLoadsModulesAndCallsTheirHooks()
        {
            string config = File.ReadAllText(Path.Combine(broker.DataDir, "BX", "BxServiceConfiguration.xml"));
            // WriteConfig never writes this parameter, so finding it shows the broker added it to
            // the file at start, while keeping the given KILLTIME.
            Assert.Contains("Name=\"EXITIFANYMODULELOADINGFAILS\" Value=\"true\"", config);
            Assert.Contains("Name=\"KILLTIME\" Value=\"4\"", config);
            Assert.Equal(1000, BrokerConfiguration.Me.KillMemoryMegabytes);

            string status = BrokerFixture.Body(broker.Get("api/admin_status"));
            Assert.Contains("{\"ModuleName\":\"BxTestModule.webapi.dll\",\"RunStatus\":\"OK\"", status);
            Assert.Contains("{\"ModuleName\":\"BxServiceBroker.Admin.WebAPI.dll\",\"RunStatus\":\"OK\"", status);
            Assert.Contains("Listening on http://localhost:" + BrokerFixture.Port + "/", BrokerFixture.ReadLog());

            // Hook calls are recorded in a shared list, which is locked while it is read.
            lock (TestModule.Calls)
            {
                Assert.Contains("Initialize 3", TestModule.Calls);
                // The module receives both ports, HTTP first and then HTTPS.
                Assert.Contains("SetPorts " + BrokerFixture.Port + "," + BrokerFixture.SslPort, TestModule.Calls);
                Assert.Contains("SetConnectionManager", TestModule.Calls);
                Assert.Contains("GetMaxConcurrentConnections TWO", TestModule.Calls);
                Assert.Contains("BrokerReady", TestModule.Calls);
            }
        }

        [Fact]
        public void ModuleActionAnswersJsonHtmlAndGzipWithTheBasicUser()
        {
            var json = broker.Get("api/echo/5", "tok1@DB\\anna");
            Assert.Equal("application/json", json.Content.Headers.ContentType.MediaType);
            Assert.Contains("\"Id\":5,\"BX_ACCESSTOKEN\":\"tok1\",\"BX_DATABASE\":\"DB\",\"BX_USER\":\"anna\"", BrokerFixture.Body(json));
            Assert.True(json.Headers.Contains("X-ProcessingTime"));

            var request = new HttpRequestMessage(HttpMethod.Get, "api/echo/6");
            request.Headers.Accept.ParseAdd("text/html");
            var html = broker.Client.SendAsync(request).Result;
            Assert.Equal("text/html", html.Content.Headers.ContentType.MediaType);
            Assert.Contains("<html>", BrokerFixture.Body(html));
            // In the HTML answer the JSON appears indented and HTML-escaped, so its quotes show up
            // as &quot;.
            Assert.Contains("&quot;Id&quot;: 6", BrokerFixture.Body(html));

            request = new HttpRequestMessage(HttpMethod.Get, "api/echo/7");
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            var gzip = broker.Client.SendAsync(request).Result;
            Assert.Equal("gzip", gzip.Content.Headers.ContentEncoding.Single());
            using (var unzip = new StreamReader(new GZipStream(gzip.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)))
                Assert.Contains("\"Id\":7", unzip.ReadToEnd());
        }

        [Fact]
        public void ThrowingActionAnswers500WithItsMessageAndIsLogged()
        {
            var response = broker.Get("api/fail/1");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The error headers are URL-escaped, so they are unescaped before comparing.
            Assert.Equal("Test failure 1", Uri.UnescapeDataString(response.Headers.GetValues("ExceptionMessage").Single()));
            Assert.Contains("FailController.Get", Uri.UnescapeDataString(response.Headers.GetValues("StackTrace").Single()));
            Assert.Contains("ErrorLog Page=/api/fail/1, Message=Test failure 1", BrokerFixture.ReadLog());
        }

        [Fact]
        public void PathOutsideApiRedirectsToTheAdminPage()
        {
            var response = broker.Get("index.html");
            // The 302 is visible only because the fixture's client does not follow redirects.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Contains("admin.html", response.Headers.Location.ToString());
        }

        [Fact]
        public void ModuleThatFailsToLoadStopsTheStartWithoutListening()
        {
            string dataDir = BrokerFixture.NewDataDir();
            // A port and data folder of its own keep this broker from clashing with the fixture's
            // broker.
            BrokerFixture.WriteConfig(dataDir, 50391, "Missing.dll", "");
            var process = BrokerFixture.StartProcess(dataDir, "mono", "BxServiceBroker.exe");
            process.StandardInput.Close();
            // ReadToEnd returns once the process closes its output, which happens before
            // WaitForExit is checked.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            Assert.Contains("Missing.dll init fail: Module file not found", output);
            Assert.DoesNotContain("Listening on", output);
            // A wait of 0 gives one probe, which must fail because the broker never started
            // listening.
            Assert.False(BrokerFixture.Answers(50391, 0));
        }
    }
}

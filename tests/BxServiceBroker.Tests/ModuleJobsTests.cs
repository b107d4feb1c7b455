/*
 * Runs tests against the shared broker: licence limits per company, removal of idle connections,
 * the per-database task pool, killing overlong actions, request logging and culture, UDP
 * discovery, HTTPS and assembly resolution. The tests drive the broker through HTTP calls to the
 * test module's actions and to the admin API. They also reach into the fixture's ModuleManager to
 * read or change tokens and pool state, under the broker's own locks. All tests share one broker,
 * its log and its admin log list, so each looks up its own entries by URI, method or token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BxTestModule;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BxServiceBroker.Tests
{
    [Collection("Broker")]
    public class ModuleJobsTests
    {
        private readonly BrokerFixture broker;

        public ModuleJobsTests(BrokerFixture broker)
        {
            this.broker = broker;
        }

        private JToken GetJson(string path)
        {
            return JToken.Parse(BrokerFixture.Body(broker.Get(path)));
        }

        /// <summary>
        /// Tokens are grouped by company and then by "LIC"; the result is the company's connection
        /// entries keyed by access token. Callers read or change it inside AccessTokenLock.
        /// </summary>
        private Dictionary<string, ModuleManager.AccessTokenEntry> Connections(string company)
        {
            return broker.ModuleManager.AccessTokens[company]["LIC"].connections;
        }

        [Fact]
        public void LicencesLimitConnectionsPerCompany()
        {
            try
            {
                // TWO: at most 2 connections; a known token comes in again.
                Assert.Equal(HttpStatusCode.OK, broker.Get("api/echo/1", "a1@TWO\\u").StatusCode);
                Assert.Equal(HttpStatusCode.OK, broker.Get("api/echo/1", "a2@TWO\\u").StatusCode);
                // a3 is the third distinct token on TWO, so the limit of 2 turns it away with 401
                // and a message that names the user.
                var over = broker.Get("api/echo/1", "a3@TWO\\u");
                Assert.Equal(HttpStatusCode.Unauthorized, over.StatusCode);
                Assert.StartsWith("User/terminal is over the maximum 2 concurrent connections: user=u", BrokerFixture.Body(over));
                // a1 is already counted, so coming in again does not use a third slot.
                Assert.Equal(HttpStatusCode.OK, broker.Get("api/echo/1", "a1@TWO\\u").StatusCode);

                // DB: -888 admits any number.
                foreach (string token in new[] { "m1", "m2", "m3" })
                    Assert.Equal(HttpStatusCode.OK, broker.Get("api/echo/1", token + "@DB\\u").StatusCode);

                // CHK: -999 leaves it to CheckAccess.
                Assert.Equal(HttpStatusCode.OK, broker.Get("api/echo/1", "c1@CHK\\licensed").StatusCode);
                var unlicensed = broker.Get("api/echo/1", "c2@CHK\\other");
                Assert.Equal(HttpStatusCode.Unauthorized, unlicensed.StatusCode);
                Assert.StartsWith("User is not licensed : user=other", BrokerFixture.Body(unlicensed));

                // A company missing from the databases.
                Assert.Equal(HttpStatusCode.Unauthorized, broker.Get("api/echo/1", "n1@NOPE\\u").StatusCode);
            }
            finally
            {
                // Removes both TWO tokens even when an assertion fails, so later tests on the same
                // broker start below the limit.
                broker.ModuleManager.QuitClient("TWO", "a1");
                broker.ModuleManager.QuitClient("TWO", "a2");
            }
        }

        [Fact]
        public void MonitorDropsConnectionsIdleForFiveMinutes()
        {
            broker.Get("api/echo/1", "idle@DB\\u");
            broker.Get("api/echo/1", "young@DB\\u");
            lock (broker.ModuleManager.AccessTokenLock)
            {
                // Backdated under the lock the broker uses. Five minutes and four minutes sit on
                // either side of the cleanup threshold, so only "idle" should go.
                Connections("DB")["idle"].lastAccess = DateTimeOffset.Now.AddMinutes(-5);
                Connections("DB")["young"].lastAccess = DateTimeOffset.Now.AddMinutes(-4);
            }
            Func<string, bool> connected = token => { lock (broker.ModuleManager.AccessTokenLock) return Connections("DB").ContainsKey(token); };
            // Polls until the monitor has removed "idle"; "young" must still be there at that
            // moment.
            AdminTests.WaitFor(() => !connected("idle"));
            Assert.True(connected("young"));
        }

        private HttpResponseMessage Post(string path, string basicUser, string body = "")
        {
            return broker.Send(HttpMethod.Post, path, basicUser, new StringContent(body));
        }

        private double WaitedMillis(string uri)
        {
            // Waiting time is Start minus Create. Example: a write created at 10.000 s that starts
            // at 12.000 s has waited 2000 ms.
            var entry = GetJson("api/admin_logs?limit=10").First(l => (string)l["RequestUri"] == uri);
            return ((DateTimeOffset)entry["Start"] - (DateTimeOffset)entry["Create"]).TotalMilliseconds;
        }

        [Fact]
        public void PoolRunsWritesOfOneDatabaseOneAfterTheOther()
        {
            var pool = broker.ModuleManager.Pools["DB"];
            // Reads both collections under entryLock, so the two counts come from the same moment.
            Func<int, int, bool> poolHolds = (running, queued) => { lock (pool.entryLock) return pool.runningTasks.Count == running && pool.queuedTasks.Count == queued; };
            var first = broker.SendAsync(HttpMethod.Post, "api/write/40", "w1@DB\\u", new StringContent(""));
            // Waits until the first write is running before sending the second, so the second is
            // the one that has to queue.
            AdminTests.WaitFor(() => poolHolds(1, 0));
            var second = broker.SendAsync(HttpMethod.Post, "api/write/41", "w2@DB\\u", new StringContent(""));
            AdminTests.WaitFor(() => poolHolds(1, 1));
            // Sent while one write is running and one is queued; it must answer at once, not wait
            // behind them.
            var read = Post("api/read/22", "r1@DB\\u");
            Assert.Equal(HttpStatusCode.OK, read.StatusCode);
            Assert.Equal(HttpStatusCode.OK, first.Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, second.Result.StatusCode);
            // Whichever write came in second waited for the first.
            Assert.True(WaitedMillis("/api/write/41") > 1000);
            Assert.True(WaitedMillis("/api/read/22") < 500);

            // With no Basic user there is no database, so the write fails with 500. The log lookup
            // also matches ControllerMethod, because more than one entry can carry this URI.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("api/write/2", null).StatusCode);
            Assert.Equal("RequestContext: DATABASE not specified", (string)GetJson("api/admin_logs?limit=10").First(l => (string)l["RequestUri"] == "/api/write/2" && (string)l["ControllerMethod"] == "Write.Post")["Exception"]);
        }

        [Fact]
        public void MonitorKillsActionsPastTheirTime()
        {
            var watch = Stopwatch.StartNew();
            // Sleep.Get asks for 300 seconds, far past KILLTIME 4; LongSleep.Get asks for 60
            // seconds against its limit of 30.
            var slow = broker.Client.GetAsync("api/sleep/300");
            var longAction = broker.Client.GetAsync("api/longsleep/60");
            JToken tasks = null;
            // Polls the task list until both actions are running and keeps that snapshot for the
            // limit checks.
            AdminTests.WaitFor(() => (tasks = GetJson("api/admin_tasks")).Count(t => (string)t["TaskName"] == "Sleep.Get" || (string)t["TaskName"] == "LongSleep.Get") == 2);
            Assert.Equal(4, (int)tasks.Single(t => (string)t["TaskName"] == "Sleep.Get")["TaskMaxDuration"]);
            Assert.Equal(30, (int)tasks.Single(t => (string)t["TaskName"] == "LongSleep.Get")["TaskMaxDuration"]);

            Assert.Equal(HttpStatusCode.InternalServerError, slow.Result.StatusCode);
            // Well under 20 seconds for a 300-second sleep shows the monitor ended it near its
            // 4-second limit.
            Assert.True(watch.Elapsed.TotalSeconds < 20);
            Assert.Contains("interrupted", Uri.UnescapeDataString(slow.Result.Headers.GetValues("ExceptionMessage").Single()));
            Assert.DoesNotContain(GetJson("api/admin_tasks"), t => (string)t["TaskName"] == "Sleep.Get");
            // The 60-second action gets through while past KILLTIME 4, so the kill follows each
            // task's own TaskMaxDuration.
            Assert.Equal(HttpStatusCode.OK, longAction.Result.StatusCode);
        }

        [Fact]
        public void RequestsAreLoggedWithTheirDataAndRunInTheAskedCulture()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/echo/31");
            // The echo action reports the UI culture it ran in, so fi-FI in the reply shows that
            // Accept-Language set it.
            request.Headers.AcceptLanguage.ParseAdd("fi-FI");
            Assert.Contains("\"UICulture\":\"fi-FI\"", BrokerFixture.Body(broker.Client.SendAsync(request).Result));

            // A body bound to the action's parameter is kept for the log too.
            broker.Send(HttpMethod.Post, "api/item", null, new StringContent("\"plum\"", Encoding.UTF8, "application/json"));
            // Takes the single entry the admin log returns for limit=1 as the item post just sent,
            // then loads its full record by ID.
            int id = (int)GetJson("api/admin_logs?limit=1")[0]["ID"];
            var entry = GetJson("api/admin_logs/" + id);
            Assert.Equal("\"plum\"", (string)entry["InputData"]);
            Assert.Equal("\"kept plum\"", (string)entry["OutputData"]);
            Assert.Contains("AccessLog Page=Item.Post, Uri=/api/item", BrokerFixture.ReadLog());
        }

        [Fact]
        public void DiscoveryPingGetsTheServiceInfo()
        {
            // Binds to loopback on port 0 so the OS picks a free port; the ping carries that port
            // so the broker replies to it.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                byte[] ping = Encoding.UTF8.GetBytes("{\"IPAddress\":\"127.0.0.1\",\"Port\":" + port + "}");
                client.Send(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryCommon.ServerUDPPorts[0]));
                // Receive throws a SocketException if no reply arrives within ten seconds.
                client.Client.ReceiveTimeout = 10000;
                IPEndPoint from = null;
                var reply = JObject.Parse(Encoding.UTF8.GetString(client.Receive(ref from)));
                Assert.Equal(Environment.MachineName, (string)reply["ServiceName"]);
                Assert.Contains("http://" + (string)reply["EndpointAddress"] + ":" + BrokerFixture.Port + "/", (string)reply["EndpointHostname"]);
                // EndpointHostname is a space-separated list, and every URL in it must be an http
                // address on the broker's port.
                Assert.All(((string)reply["EndpointHostname"]).Split(' '), url => Assert.Matches("^http://.+:" + BrokerFixture.Port + "/$", url));
                Assert.Contains("DEBUG DebugWriteline Discovery ping from: 127.0.0.1:" + port, BrokerFixture.ReadLog());
            }
        }

        [Fact]
        public void HttpsAnswersTheSameCalls()
        {
            // Accepts any server certificate, because the one PlaceCertificate made is
            // self-signed.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) })
            {
                var response = client.GetAsync("https://localhost:" + BrokerFixture.SslPort + "/api/echo/3").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("\"Id\":3", BrokerFixture.Body(response));
            }
        }

        [Fact]
        public void AssemblyResolveLoadsAReferencedAssemblyFromAModuleFolder()
        {
            // The module folder under the fixture's data folder, where the resolve handler looks
            // for files.
            string moduleDir = Path.Combine(broker.DataDir, "BX", "BX Service Broker", "Modules");
            Directory.CreateDirectory(moduleDir);
            string file = Path.Combine(moduleDir, "System.Windows.Forms.dll");
            // A file of the version asked for, not of the requesting module's version (1.0.0.0).
            File.Copy(Path.Combine(BrokerFixture.BinDir, "Newtonsoft.Json.dll"), file, true);

            var requesting = typeof(TestModule).Assembly;
            var resolve = typeof(BxServiceBrokerMain).GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance);
            // Asks for the exact version of the copied file, on behalf of the test module's
            // assembly, so the handler must find the file in the module folder and log the attempt
            // with the requester's name and version.
            var args = new ResolveEventArgs("System.Windows.Forms, Version=" + AssemblyName.GetAssemblyName(file).Version + ", Culture=neutral, PublicKeyToken=b77a5c561934e089", requesting);
            Assert.NotNull(resolve.Invoke(broker.Broker, new object[] { null, args }));
            Assert.Contains("Try to load assembly BxTestModule.webapi, Version=1.0.0.0 from " + file, BrokerFixture.ReadLog());

            // Loading any assembly should add an "Assembly loaded" line to the log, independent of
            // the resolve handler.
            Assembly.Load("System.Runtime.Caching, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            Assert.Contains("Assembly loaded: System.Runtime.Caching, Version=4.0.0.0", BrokerFixture.ReadLog());
        }
    }
}

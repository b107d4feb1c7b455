/*
 * End-to-end tests of the admin API against one running broker shared through BrokerFixture. Each
 * test creates traffic on module routes such as echo, longsleep, write and fail, then reads or
 * changes it through the api/admin_* routes. It checks the JSON and status codes, and in places
 * the module manager's pool fields or the saved configuration file. Logs, statistics and
 * configuration persist between tests, so the tests take baselines, poll with WaitFor, and undo
 * what they add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using BxServiceLib.Config.Catalog;
using BxServiceLib.Configuration;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BxServiceBroker.Tests
{
    /// <summary>
    /// The collection ties these tests to the shared fixture, and xUnit runs the tests of one
    /// collection one after another, never in parallel.
    /// </summary>
    [Collection("Broker")]
    public class AdminTests
    {
        private readonly BrokerFixture broker;

        public AdminTests(BrokerFixture broker)
        {
            this.broker = broker;
        }

        private JToken GetJson(string path)
        {
            var response = broker.Get(path);
            // Asserting 200 first makes a 401 or 404 fail with its status, not as a JSON parse
            // error.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(BrokerFixture.Body(response));
        }

        /// <summary>Polls until the condition holds (at most 20 s).</summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            // The condition is checked once more after the loop, so one that turns true during the
            // last of the 200 sleeps of 100 ms still passes.
            Assert.True(condition());
        }

        [Fact]
        public void StatusShowsModulesDatabasesAndRequests()
        {
            // One module request is made first, so RequestsServed is above zero even when this
            // test runs first.
            broker.Get("api/echo/1");
            var status = GetJson("api/admin_status");
            var module = status["Modules"].Single(m => (string)m["ModuleName"] == "BxTestModule.webapi.dll");
            Assert.Equal("1.0.0", (string)module["Version"]);
            Assert.Equal("OK", (string)module["RunStatus"]);
            Assert.Equal(new[] { "DB", "TWO", "CHK" }, status["Databases"].Select(d => (string)d["DatabaseName"]));
            Assert.True((int)status["RequestsServed"] > 0);
            Assert.NotNull(status["RequestAvgTimeMillis"]);
        }

        [Fact]
        public void SlowActionIsListedQueuedAndKilled()
        {
            // Not awaited: the request stays open while the test polls the task list for
            // "LongSleep.Get", which is named from the controller and the action.
            var slow = broker.Client.GetAsync("api/longsleep/200");
            string id = null;
            WaitFor(() => (id = GetJson("api/admin_tasks").Where(t => (string)t["TaskName"] == "LongSleep.Get").Select(t => (string)t["ID"]).FirstOrDefault()) != null);
            // The kill answers 204 because the action is void, the killed request gets 500, and
            // its task leaves the list.
            Assert.Equal(HttpStatusCode.NoContent, broker.Send(HttpMethod.Delete, "api/admin_tasks/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, slow.Result.StatusCode);
            Assert.DoesNotContain(GetJson("api/admin_tasks"), t => (string)t["ID"] == id);

            // A queued write that is killed answers 500 and leaves the queue: the next one queued still runs.
            var pool = broker.ModuleManager.Pools["DB"];
            // Both counts are read under entryLock, so they come from the same moment.
            Func<int, int, bool> poolHolds = (running, queued) => { lock (pool.entryLock) return pool.runningTasks.Count == running && pool.queuedTasks.Count == queued; };
            var first = broker.SendAsync(HttpMethod.Post, "api/write/150", "q1@DB\\u", new StringContent(""));
            WaitFor(() => poolHolds(1, 0));
            var second = broker.SendAsync(HttpMethod.Post, "api/write/60", "q2@DB\\u", new StringContent(""));
            WaitFor(() => poolHolds(1, 1));
            // The queue holds only the second write, so Peek gives its ID.
            lock (pool.entryLock)
                id = pool.queuedTasks.Peek();
            Assert.Equal(HttpStatusCode.NoContent, broker.Send(HttpMethod.Delete, "api/admin_tasks/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, second.Result.StatusCode);
            // The exception text comes URI-escaped in the ExceptionMessage header, so it is
            // unescaped before matching.
            Assert.Contains("interrupted", Uri.UnescapeDataString(second.Result.Headers.GetValues("ExceptionMessage").Single()));
            var third = broker.SendAsync(HttpMethod.Post, "api/write/1", "q3@DB\\u", new StringContent(""));
            // The pool is back at 1 running and 1 queued, so the third write took the place of the
            // killed one; had the killed one stayed, there would be 2 queued.
            WaitFor(() => poolHolds(1, 1));
            Assert.Equal(HttpStatusCode.OK, first.Result.StatusCode);
            // The wait is bounded, because the third write runs only after the first one ends.
            Assert.True(third.Wait(20000));
            Assert.Equal(HttpStatusCode.OK, third.Result.StatusCode);
        }

        [Fact]
        public void AccessTokenIsListedAndQuit()
        {
            // The caller here has token quitme, company DB and user ulla.
            broker.Get("api/echo/2", "quitme@DB\\ulla");
            Func<bool> listed = () => GetJson("api/admin_accesstokens").Single(a => (string)a["Company"] == "DB")["ConnectionInfo"]
                .Any(c => (string)c["AccessToken"] == "quitme" && (string)c["UserName"] == "ulla");
            Assert.True(listed());
            // The body "true" is QuitClient's bool written as JSON, and afterwards the token is no
            // longer listed.
            Assert.Equal("true", BrokerFixture.Body(broker.Send(HttpMethod.Delete, "api/admin_accesstokens?company=DB&accessToken=quitme")));
            Assert.False(listed());
        }

        [Fact]
        public void LogsGiveTheNewestRequestsFirstAndOneWithItsData()
        {
            broker.Get("api/echo/11");
            broker.Get("api/echo/12");
            var logs = GetJson("api/admin_logs?limit=2");
            // Newest first: with limit 2, the echo calls just made come back as 12 and then 11,
            // with the request URIs starting with a slash.
            Assert.Equal(new[] { "/api/echo/12", "/api/echo/11" }, logs.Select(l => (string)l["RequestUri"]));
            // List entries carry no data, while the entry fetched by its ID has both, a GET with
            // no body giving "" as its InputData.
            Assert.Null((string)logs[0]["OutputData"]);
            var entry = GetJson("api/admin_logs/" + (int)logs[0]["ID"]);
            Assert.Contains("\"Id\":12", (string)entry["OutputData"]);
            Assert.Equal("", (string)entry["InputData"]);
        }

        [Fact]
        public void StatisticsCountModuleCallsAndErrorsButNotAdminCalls()
        {
            Func<JToken> fail = () => GetJson("api/admin_statistics").SingleOrDefault(s => (string)s["ControllerMethod"] == "Fail.Get");
            // Statistics accumulate over the shared broker's life, so counting starts from the
            // current value (0 if Fail.Get has no row yet). The fail function re-queries the
            // statistics each time it is called.
            int calls = fail() == null ? 0 : (int)fail()["TotalNumberOfCalls"];
            broker.Get("api/fail/3");
            broker.Get("api/fail/4");
            Assert.Equal(calls + 2, (int)fail()["TotalNumberOfCalls"]);
            // Both failing calls count as calls and as errors, so a baseline of 3 gives 5 calls
            // and 5 errors.
            Assert.Equal(calls + 2, (int)fail()["ErrorCount"]);
            Assert.NotNull(fail()["AverageProcessingTimeMillis"]);
            Assert.DoesNotContain(GetJson("api/admin_statistics"), s => ((string)s["ControllerMethod"]).StartsWith("Admin_"));
        }

        /// <summary>
        /// Builds a ZIP in memory with DotNetZip from name and content pairs, and takes the bytes
        /// after Save has written the whole archive.
        /// </summary>
        public static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                foreach (var entry in entries)
                    zip.AddEntry(entry.name, entry.data);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private HttpResponseMessage Install(byte[] package)
        {
            // The body carries only the package as Base64, and the broker finds the module name
            // itself.
            string body = "{\"InstallerPackageData\":\"" + Convert.ToBase64String(package) + "\"}";
            return broker.Send(HttpMethod.Post, "api/admin_modules", null, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        private string ConfiguredModules()
        {
            // Reloads the file, so the check sees what the broker saved rather than objects in
            // memory.
            var conf = BxServiceConfigurationManager.LoadInstance();
            return conf.GetConfigurationForService(BrokerConfiguration.BXSERVICEID).GetParameter("MODULES");
        }

        [Fact]
        public void ZipPackageInstallsBacksUpAndIsRemoved()
        {
            byte[] dll = File.ReadAllBytes(Path.Combine(BrokerFixture.BinDir, "BxTestModule.webapi.dll"));
            string modules = Path.Combine(broker.DataDir, "BX", "BX Service Broker", "Modules");

            // The name comes from the DLL file name without ".webapi.dll", so Sample.webapi.dll
            // gives Sample, which comes back as a JSON string with its quotes.
            Assert.Equal("\"Sample\"", BrokerFixture.Body(Install(Zip(("Sample.webapi.dll", dll)))));
            Assert.True(File.Exists(Path.Combine(modules, "Sample", "Sample.webapi.dll")));
            Assert.Contains("Sample", ConfiguredModules().Split(','));
            Assert.Contains(GetJson("api/admin_status")["Modules"], m => (string)m["ModuleName"] == "Sample" && (string)m["RunStatus"] == "RESTARTNEEDED");

            // Installing the same name again moves the earlier folder under Modules\backup, into a
            // folder whose name starts with the module name.
            Install(Zip(("Sample.webapi.dll", dll)));
            Assert.Contains(Directory.GetDirectories(Path.Combine(modules, "backup")), d => Path.GetFileName(d).StartsWith("Sample"));

            byte[] packageXml = Encoding.UTF8.GetBytes("<Module><ModuleName>Other</ModuleName></Module>");
            // A package.xml ModuleName wins over the DLL name, so Any.webapi.dll installs under
            // Other.
            Assert.Equal("\"Other\"", BrokerFixture.Body(Install(Zip(("package.xml", packageXml), ("Any.webapi.dll", dll)))));
            Assert.True(File.Exists(Path.Combine(modules, "Other", "Any.webapi.dll")));

            // An entry whose path leaves the module folder stops the install before anything is written.
            using (var stream = new MemoryStream())
            {
                // ZipArchive keeps the entry names as given, and leaveOpen keeps the MemoryStream
                // usable after disposal has written the archive's directory.
                using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
                    foreach (string name in new[] { "Escape.webapi.dll", "..\\..\\outside.txt" })
                        using (var entry = archive.CreateEntry(name).Open())
                            entry.Write(dll, 0, dll.Length);
                var escaping = Install(stream.ToArray());
                Assert.Equal(HttpStatusCode.InternalServerError, escaping.StatusCode);
                Assert.Equal("Invalid entry path: ..\\..\\outside.txt", Uri.UnescapeDataString(escaping.Headers.GetValues("ExceptionMessage").Single()));
                // Relative to Modules\Escape, the entry would have landed at
                // Modules\..\outside.txt, which is the path checked here.
                Assert.False(File.Exists(Path.Combine(modules, "..", "outside.txt")));
            }

            // Removal answers 204 and takes Sample out of MODULES in the saved file, while Other
            // stays; the last DELETE cleans up Other.
            Assert.Equal(HttpStatusCode.NoContent, broker.Send(HttpMethod.Delete, "api/admin_modules/Sample").StatusCode);
            Assert.DoesNotContain("Sample", ConfiguredModules().Split(','));
            Assert.Contains("Other", ConfiguredModules().Split(','));
            broker.Send(HttpMethod.Delete, "api/admin_modules/Other");
        }

        [Fact]
        public void ApisListModuleActionsWithTheirDescription()
        {
            // The API list keeps the controller's casing, Echo, and the test expects the action's
            // description and the documentation Int32 for the id parameter.
            var echo = GetJson("api/admin_apis").Single(a => (string)a["Path"] == "api/Echo/{id}");
            Assert.Equal("GET", (string)echo["Method"]);
            Assert.Equal("Echoes the id and the caller", (string)echo["Documentation"]);
            Assert.Equal("Int32", (string)echo["Parameters"][0]["Documentation"]);
        }

        private HttpStatusCode StatusWithCookie(string cookie)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/admin_status");
            if (cookie != null)
                request.Headers.Add("Cookie", "BXADMINPWD=" + cookie);
            return broker.Client.SendAsync(request).Result.StatusCode;
        }

        [Fact]
        public void ErrorPaths()
        {
            // Admin password: "secret1", plain and in the stand-in encoder's "*ENC*" form.
            var conf = (BxServiceConfigurationManager)typeof(ModuleManager).GetField("myServiceConfigurationManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(broker.ModuleManager);
            string cookie = Convert.ToBase64String(Encoding.UTF8.GetBytes("secret1"));
            foreach (string stored in new[] { "secret1", "*ENC*" + Convert.ToBase64String(Encoding.UTF8.GetBytes("1terces")) })
            {
                var parameter = new ParameterEntry { Name = "ADMINPWD", Value = stored };
                conf.ServiceConfig.GlobalParameters.Add(parameter);
                try
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, StatusWithCookie(null));
                    Assert.Equal(HttpStatusCode.Unauthorized, StatusWithCookie(Convert.ToBase64String(Encoding.UTF8.GetBytes("wrong"))));
                    Assert.Equal(HttpStatusCode.OK, StatusWithCookie(cookie));
                    // The console self-test takes the 401 as an answer too, so it must not throw
                    // either way.
                    Assert.Null(Record.Exception(() => new BxServiceBrokerTest.BrokerTest().Test(broker.Client.BaseAddress)));
                }
                finally
                {
                    // Removing the parameter in finally keeps a failed assertion from leaving the
                    // password set for the other tests.
                    conf.ServiceConfig.GlobalParameters.Remove(parameter);
                }
            }
            // With ADMINPWD gone, no cookie is needed.
            Assert.Equal(HttpStatusCode.OK, StatusWithCookie(null));

            // An unknown log ID gives 404 rather than an empty 200.
            Assert.Equal(HttpStatusCode.NotFound, broker.Get("api/admin_logs/999999").StatusCode);

            // An archive with neither a .webapi.dll nor a package.xml gives no module name, so the
            // install answers 500 with that message.
            var noName = Install(Zip(("readme.txt", Encoding.UTF8.GetBytes("no module here"))));
            Assert.Equal(HttpStatusCode.InternalServerError, noName.StatusCode);
            Assert.Equal("Cannot determine module name", Uri.UnescapeDataString(noName.Headers.GetValues("ExceptionMessage").Single()));
        }
    }
}

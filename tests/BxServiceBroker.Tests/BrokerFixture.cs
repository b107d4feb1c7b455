/*
 * Starts one broker in-process for every test class in the "Broker" collection and gives those
 * tests shared helpers. The constructor loads the Web API assemblies and the NLog configuration
 * from the test output folder. Start then points BX_COMMONAPPDATA at a fresh temp folder, places
 * an HTTPS certificate, writes the broker configuration and runs the broker, retrying when a
 * NullReferenceException inside an AggregateException ends the start. After that it reads the
 * broker's private process monitor and module manager by reflection, so tests can inspect tokens
 * and pools. The static helpers write configurations for separate broker processes, start those
 * processes and poll them until they answer HTTP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BxServiceBroker;
using Xunit;

namespace BxServiceBroker.Tests
{
    /// <summary>One broker for the whole test run, started in-process in service mode with a configuration of its own.</summary>
    public class BrokerFixture : IDisposable
    {
        /// <summary>
        /// Port is written into the config as PORT. SslPort is both the SSLPORT parameter and the
        /// base name of the certificate files in the listener folder, so the two must stay the same
        /// number.
        /// </summary>
        public const int Port = 50331;
        public const int SslPort = 50332;
        public static readonly string BinDir = Path.GetDirectoryName(typeof(BrokerFixture).Assembly.Location);
        /// <summary>
        /// The constructor points NLog's "file" target here, so ReadLog sees what the in-process
        /// broker writes.
        /// </summary>
        public static readonly string LogFile = Path.Combine(BinDir, "logs", "BxServiceBroker.log");
        /// <summary>
        /// Each fixture gets a new, empty temp folder, so no configuration or data from an earlier
        /// run is picked up.
        /// </summary>
        public readonly string DataDir = NewDataDir();
        public BxServiceBrokerMain Broker;
        public ModuleManager ModuleManager;
        /// <summary>
        /// Redirects are not followed, so a test can check the 302 and its Location itself;
        /// relative paths resolve against BaseAddress.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost:" + Port + "/") };

        public BrokerFixture()
        {
            // The test host's base folder is not this one: Mono would take its own pre-release Web API
            // from the GAC, and NLog would not find NLog.config, so both are taken from here.
            Assembly.LoadFrom(Path.Combine(BinDir, "System.Web.Http.dll"));
            Assembly.LoadFrom(Path.Combine(BinDir, "System.Net.Http.Formatting.dll"));
            // The file path is set after the XML is loaded because FindTargetByName searches this
            // configuration; ReconfigExistingLoggers then makes loggers that were already created
            // write to LogFile.
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(BinDir, "NLog.config"));
            ((NLog.Targets.FileTarget)NLog.LogManager.Configuration.FindTargetByName("file")).FileName = LogFile;
            NLog.LogManager.ReconfigExistingLoggers();
            // Runs last, so the broker's start is already logged to LogFile.
            Start();
        }

        /// <summary>
        /// Start is kept as a separate method, so the types it uses are resolved only when it is
        /// first called, after the constructor has loaded the assemblies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {

            // Set before Run, so the broker finds the file that WriteConfig places under
            // DataDir\BX; StartProcess sets the same variable for child processes.
            Environment.SetEnvironmentVariable("BX_COMMONAPPDATA", DataDir);
            // Raises this process's per-host outgoing connection limit, so several requests that
            // the tests send to localhost at once do not queue behind each other.
            ServicePointManager.DefaultConnectionLimit = 20;
            PlaceCertificate();
            // Tests depend on these values: KILLTIME 4 shows up as Sleep.Get's TaskMaxDuration,
            // and CONCURRENTTASKS 1 gives one running and one queued write in the pool test.
            WriteConfig(DataDir, Port, "BxTestModule.webapi.dll",
                "<Parameter Name=\"SSLENABLE\" Value=\"true\" /><Parameter Name=\"SSLPORT\" Value=\"" + SslPort + "\" />"
                + "<Parameter Name=\"KILLTIME\" Value=\"4\" /><Parameter Name=\"CONCURRENTTASKS\" Value=\"1\" /><Parameter Name=\"LOGCOMMDATA\" Value=\"true\" />"
                + "<Parameter Name=\"DEBUGWRITELINELOG\" Value=\"true\" />");
            // Mono's WCF channel listener sometimes hands the self-host a null accept result
            // (HttpSelfHostServer.BeginAcceptChannel throws NullReferenceException): start again.
            for (int attempt = 1; ; attempt++)
            {
                // Each attempt uses a new broker object; a failed one is stopped in the catch
                // before the next attempt.
                Broker = new BxServiceBrokerMain { IsService = true };
                try
                {
                    Broker.Run();
                    break;
                }
                catch (AggregateException x) when (attempt < 5 && x.GetBaseException() is NullReferenceException)
                {
                    Console.WriteLine("Start attempt " + attempt + " failed: " + x.GetBaseException().Message);
                    // Errors from stopping a half-started broker are ignored, so the next attempt
                    // still runs.
                    try { Broker.Stop(); } catch (Exception) { }
                }
            }
            // GetField returns null if these private field names change, so the next GetValue
            // throws and every test in the collection fails.
            object monitor = typeof(BxServiceBrokerMain).GetField("myProcessMonitor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Broker);
            ModuleManager = (ModuleManager)typeof(ControllerProcessMonitor).GetField("myModuleManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
        }

        public void Dispose()
        {
            // xUnit calls this once, after the last test in the collection.
            Broker.Stop();
        }

        /// <summary>A self-signed certificate where Mono's HTTP listener looks for the HTTPS port's.</summary>
        private static void PlaceCertificate()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            string cer = Path.Combine(dir, SslPort + ".cer");
            // An existing .cer stops the method, so the certificate is made once per user profile
            // and reused by later runs.
            if (File.Exists(cer))
                return;
            Directory.CreateDirectory(dir);
            string key = Path.Combine(dir, SslPort + ".pem"), pem = Path.Combine(dir, SslPort + ".crt");
            // The three openssl calls must run in this order: the first writes the key and a
            // self-signed PEM for CN=localhost, the second turns the PEM into a DER .cer, and the
            // third writes the key as an unencrypted .pvk.
            foreach (string arguments in new[]
            {
                "req -x509 -newkey rsa:2048 -nodes -keyout " + key + " -out " + pem + " -days 3650 -subj /CN=localhost",
                "x509 -in " + pem + " -outform DER -out " + cer,
                "rsa -in " + key + " -outform PVK -pvk-none -out " + Path.Combine(dir, SslPort + ".pvk")
            })
                Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
        }

        public static string NewDataDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so the folder name is a single
            // token.
            string dir = Path.Combine(Path.GetTempPath(), "bxsb-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The configuration file: databases DB, TWO and CHK assigned to the broker, with the given parameters.</summary>
        public static void WriteConfig(string dataDir, int port, string modules, string moreParameters)
        {
            // Each name is used for both the company ("DB Ltd") and the database, so the three
            // companies DB, TWO and CHK are what tests put after the "@".
            string db(string name) => "<Database CompanyName=\"" + name + " Ltd\" DatabaseName=\"" + name + "\" Server=\"localhost\" Port=\"30015\" />";
            Directory.CreateDirectory(Path.Combine(dataDir, "BX"));
            // moreParameters is pasted unchanged inside Parameters, so it must be well-formed
            // Parameter elements; an empty string adds none.
            File.WriteAllText(Path.Combine(dataDir, "BX", "BxServiceConfiguration.xml"),
                "<BxServiceConfiguration><ServiceConfig><GlobalParameters /></ServiceConfig><DatabaseConfig><Databases>"
                + db("DB") + db("TWO") + db("CHK") + "</Databases></DatabaseConfig><Services>"
                + "<Service ID=\"BXServiceBroker\" Name=\"BxServiceBroker\" Type=\"winservice\" WindowsServiceName=\"BXServiceBroker\"><Parameters>"
                + "<Parameter Name=\"PORT\" Value=\"" + port + "\" /><Parameter Name=\"MODULES\" Value=\"" + modules + "\" />" + moreParameters
                + "</Parameters><Databases><Database>DB</Database><Database>TWO</Database><Database>CHK</Database></Databases></Service></Services></BxServiceConfiguration>");
        }

        /// <summary>
        /// basicUser becomes the Basic user name, always with the password "pw", encoded as
        /// ISO-8859-1 and then Base64. Tests pack token, database and user into it, as in
        /// "tok1@DB\anna". A null value sends no Authorization header.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string basicUser = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            if (basicUser != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.GetEncoding("iso-8859-1").GetBytes(basicUser + ":pw")));
            return Client.SendAsync(request);
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string basicUser = null, HttpContent content = null)
        {
            // Blocks on the task; a failure in sending comes out as an AggregateException.
            return SendAsync(method, path, basicUser, content).Result;
        }

        public HttpResponseMessage Get(string path, string basicUser = null)
        {
            return Send(HttpMethod.Get, path, basicUser);
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string ReadLog()
        {
            // ReadWrite and Delete sharing lets the file open while NLog still holds it for
            // writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Starts a broker process (mono BxServiceBroker.exe, or another program on it) with its own data folder.</summary>
        public static Process StartProcess(string dataDir, string program, string arguments)
        {
            // Standard input and output are redirected so callers can close input and read all
            // output; BinDir as the working folder makes a relative "BxServiceBroker.exe" resolve.
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = BinDir
            };
            info.EnvironmentVariables["BX_COMMONAPPDATA"] = dataDir;
            // Lets Mono match file paths without regard to case or slash direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Starts a broker process and waits until it answers on the port; starts it again when
        /// Mono's channel listener failed the open (see the constructor).</summary>
        public static Process StartAnswering(string dataDir, string program, string arguments, int port)
        {
            // At most three starts, each waiting up to 30 seconds for an answer.
            for (int attempt = 1; ; attempt++)
            {
                var process = StartProcess(dataDir, program, arguments);
                if (Answers(port, 30000))
                    return process;
                // A process that never answered is killed before its output is read, so ReadToEnd
                // returns once the stream closes.
                if (!process.HasExited)
                    process.Kill();
                string output = process.StandardOutput.ReadToEnd();
                // Retrying is allowed only on attempts 1 and 2 and only when the output names
                // BeginAcceptChannel; otherwise the assertion fails with the process output as its
                // message.
                Assert.True(attempt < 3 && output.Contains("BeginAcceptChannel"), output);
            }
        }

        /// <summary>Whether something answers HTTP on the port within the time.</summary>
        public static bool Answers(int port, int waitMillis)
        {
            // Because the loop is a do-while, a wait of 0 still probes once, as the failed-module
            // test relies on.
            var deadline = DateTime.Now.AddMilliseconds(waitMillis);
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                do
                {
                    try
                    {
                        // Any HTTP answer counts, error statuses included, since GetAsync does not
                        // throw on status. Refused connections and the five-second timeout surface
                        // from Wait as an AggregateException.
                        client.GetAsync("http://localhost:" + port + "/api/admin_status").Wait();
                        return true;
                    }
                    catch (AggregateException)
                    {
                        Thread.Sleep(300);
                    }
                } while (DateTime.Now < deadline);
            }
            return false;
        }
    }

    /// <summary>
    /// Classes marked [Collection("Broker")] share this one fixture instance, and xUnit does not
    /// run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("Broker")]
    public class BrokerCollection : ICollectionFixture<BrokerFixture>
    {
    }
}

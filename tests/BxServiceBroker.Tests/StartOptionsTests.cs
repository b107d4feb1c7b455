/*
 * Starts the broker as an external mono or mono-service process, or runs it in-process, and checks
 * its HTTP answers, its console output and its log. BrokerFixture helpers create a fresh data
 * directory, write its config and start a process that is waited on until the given port answers.
 * The three tests use separate ports, 50393 to 50396.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BxServiceBroker.Tests
{
    [Collection("Broker")]
    public class StartOptionsTests
    {
        private readonly BrokerFixture broker;

        public StartOptionsTests(BrokerFixture broker)
        {
            this.broker = broker;
        }

        /// <summary>
        /// Kills the process only if it is still running. ReadToEnd then returns all captured
        /// stdout once the stream closes.
        /// </summary>
        private static string StopAndRead(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            return process.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void CommandLineOverridesPortAndModules()
        {
            string dataDir = BrokerFixture.NewDataDir();
            // The config names port 50394, but the command line asks for 50393. Reaching the
            // broker on 50393 shows the command line wins.
            BrokerFixture.WriteConfig(dataDir, 50394, "", "<Parameter Name=\"DISCOVERY\" Value=\"false\" />");
            var process = BrokerFixture.StartAnswering(dataDir, "mono", "BxServiceBroker.exe -port 50393 -modules BxTestModule.webapi.dll", 50393);
            try
            {
                string status = new WebClient().DownloadString("http://localhost:50393/api/admin_status");
                Assert.Contains("\"LoadedModules\":\"BxTestModule.webapi.dll, BxServiceBroker.Admin.WebAPI.dll\"", status);
            }
            finally
            {
                string output = StopAndRead(process);
                // The module prints the ports it is handed, here plain 50393 and an SSL port of 0.
                Assert.Contains("BxTestModule: SetPorts 50393,0", output);
                Assert.Contains("DiscoveryService: False", output);
            }
        }

        [Fact]
        public void ServiceStartsAnswersAndStopsOnSigterm()
        {
            string dataDir = BrokerFixture.NewDataDir();
            BrokerFixture.WriteConfig(dataDir, 50395, "", "<Parameter Name=\"DISCOVERY\" Value=\"false\" />");
            // These are mono-service options: -l: puts the lock file in the data directory, and
            // -d: runs from the bin directory.
            string serviceHost = "--debug -l:" + Path.Combine(dataDir, "service.lock") + " -d:" + BrokerFixture.BinDir + " BxServiceBroker.exe -service";
            var service = BrokerFixture.StartAnswering(dataDir, "mono-service", serviceHost, 50395);
            try
            {
                // Sends SIGTERM through the kill command. The service must exit within 20 s and
                // stop answering on its port.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.False(BrokerFixture.Answers(50395, 0));
            }
            finally
            {
                StopAndRead(service);
            }

            var failing = BrokerFixture.StartProcess(dataDir, "mono-service", serviceHost + " -modules Missing.dll");
            // Output is read to the end before WaitForExit, so a full stdout pipe cannot stall the
            // child.
            string output = failing.StandardOutput.ReadToEnd();
            Assert.True(failing.WaitForExit(30000));
            Assert.NotEqual(0, failing.ExitCode);
            Assert.Contains("Missing.dll init fail", output);
        }

        [Fact]
        public void OccupiedPortIsLoggedAndTheServiceGoesOn()
        {
            // Something else answers HTTP on the port.
            var occupier = new TcpListener(IPAddress.Loopback, 50396);
            occupier.Start();
            // Accepts a single connection, reads the request and returns a minimal 200 response.
            // The port is then held by something that answers HTTP.
            Task.Run(() =>
            {
                using (var client = occupier.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            try
            {
                var second = new BxServiceBrokerMain { IsService = true };
                Assert.ThrowsAny<Exception>(() => second.Run(new BxServiceBrokerMain.RunParameters { ForcePort = 50396 }));
                Assert.Contains("Port is occupied, cannot start http://localhost:50396/", BrokerFixture.ReadLog());
                // Searching only after the last "Port is occupied" requires the listen message to
                // come after that warning.
                Assert.Contains("Starting listen...", BrokerFixture.ReadLog().Substring(BrokerFixture.ReadLog().LastIndexOf("Port is occupied")));
            }
            finally
            {
                // Stopping the listener in finally frees port 50396 even when an assertion fails.
                occupier.Stop();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Http;
using BxServiceBrokerWebAPIBase;
using BxServiceCommon;
using BxServiceLib.Configuration;
using Microsoft.Practices.Unity;

namespace BxTestModule
{
    /// <summary>The module class: its hooks print what the broker hands them. Licences: "LIC" per company,
    /// 2 for TWO, -999 (CheckAccess: user "licensed") for CHK, -888 for any other.</summary>
    public class TestModule : IWebAPIModuleAccessChecker
    {
        public static readonly List<string> Calls = new List<string>();

        private static void Called(string call)
        {
            lock (Calls)
                Calls.Add(call);
            Console.WriteLine("BxTestModule: " + call);
        }

        public void Initialize(IUnityContainer container, DatabaseEntry[] databases)
        {
            Called("Initialize " + databases.Length);
        }

        public void SetPorts(int port, int sslPort)
        {
            Called("SetPorts " + port + "," + sslPort);
        }

        public void SetConnectionManager(IWebAPIConnectionManager connectionManager)
        {
            Called("SetConnectionManager");
        }

        public Dictionary<string, int> GetMaxConcurrentConnections(string company)
        {
            Called("GetMaxConcurrentConnections " + company);
            return new Dictionary<string, int> { { "LIC", company == "TWO" ? 2 : company == "CHK" ? -999 : -888 } };
        }

        public void BrokerReady(IUnityContainer container)
        {
            Called("BrokerReady");
        }

        public bool CheckCompany(IActionTaskInfoAccess ti)
        {
            return !String.IsNullOrEmpty(ti.Company);
        }

        public string GetModule(IActionTaskInfoAccess ti)
        {
            return "LIC";
        }

        public bool CheckAccess(IActionTaskInfoAccess ti)
        {
            return ti.Username == "licensed";
        }
    }

    /// <summary>GET api/echo/5: what reached the action.</summary>
    public class EchoController : ApiController
    {
        [WebAPIDescription("Echoes the id and the caller")]
        public Dictionary<string, object> Get(int id)
        {
            return new Dictionary<string, object>
            {
                { "Id", id },
                { "BX_ACCESSTOKEN", Request.Properties["BX_ACCESSTOKEN"] },
                { "BX_DATABASE", Request.Properties["BX_DATABASE"] },
                { "BX_USER", Request.Properties["BX_USER"] },
                { "UICulture", Thread.CurrentThread.CurrentUICulture.Name }
            };
        }
    }

    /// <summary>GET api/fail/1 throws; api/fail/502 asks for a restart.</summary>
    public class FailController : ApiController
    {
        public string Get(int id)
        {
            throw new InvalidOperationException(id == 502 ? "Restart please [RESTARTSERVER]" : "Test failure " + id);
        }
    }

    /// <summary>GET api/sleep/N sleeps N tenths of a second.</summary>
    public class SleepController : ApiController
    {
        public string Get(int id)
        {
            Thread.Sleep(id * 100);
            return "slept " + id;
        }
    }

    /// <summary>GET api/longsleep/N: a long action with a Duration of 30 seconds.</summary>
    public class LongSleepController : ApiController
    {
        [BXLongAction(Duration = 30)]
        public string Get(int id)
        {
            Thread.Sleep(id * 100);
            return "slept " + id;
        }
    }

    /// <summary>POST api/write/N: a writing POST (a long action, 30 s), sleeps N tenths of a second.</summary>
    public class WriteController : ApiController
    {
        [HttpPost, BXLongAction(Duration = 30)]
        public string Post(int id)
        {
            Thread.Sleep(id * 100);
            return "written " + id;
        }
    }

    /// <summary>POST api/item: a read-only POST whose JSON body is bound to its parameter.</summary>
    public class ItemController : ApiController
    {
        [HttpPost, BXReadOnlyAction]
        public string Post([FromBody] string item)
        {
            return "kept " + item;
        }
    }

    /// <summary>POST api/read/N: a read-only POST, sleeps N tenths of a second.</summary>
    public class ReadController : ApiController
    {
        [HttpPost, BXReadOnlyAction]
        public string Post(int id)
        {
            Thread.Sleep(id * 100);
            return "read " + id;
        }
    }
}

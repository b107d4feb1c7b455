using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using BxServiceBroker.Admin.Data;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker.Admin.WebAPI
{
    /// <summary>
    /// The admin controllers' base. With the global parameter ADMINPWD set, a call needs the cookie
    /// BXADMINPWD holding the Base64 of the password; otherwise it answers 401.
    /// </summary>
    public abstract class AdminApiController : ApiController
    {
        protected readonly IModuleManager myModuleManager;

        protected AdminApiController(IModuleManager moduleManager)
        {
            myModuleManager = moduleManager;
        }

        public override Task<HttpResponseMessage> ExecuteAsync(HttpControllerContext controllerContext, CancellationToken cancellationToken)
        {
            // Read as sent: the Base64 value may end in '=', which the cookie parser takes apart.
            string prefix = BasicAuthenticationMessageHandler.COOKIE_ADMINPASS + "=";
            IEnumerable<string> cookies;
            string password = !controllerContext.Request.Headers.TryGetValues("Cookie", out cookies) ? null
                : cookies.SelectMany(c => c.Split(';')).Select(c => c.Trim())
                    .Where(c => c.StartsWith(prefix)).Select(c => c.Substring(prefix.Length)).FirstOrDefault();
            if (!myModuleManager.CheckPassword(password))
            {
                var response = controllerContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "Admin password required");
                return Task.FromResult(response);
            }
            return base.ExecuteAsync(controllerContext, cancellationToken);
        }
    }

    /// <summary>GET api/admin_status: the broker's status.</summary>
    public class Admin_StatusController : AdminApiController
    {
        public Admin_StatusController(IModuleManager moduleManager) : base(moduleManager) { }

        public StatusInfo Get()
        {
            return myModuleManager.GetStatusInfo();
        }
    }

    /// <summary>GET api/admin_tasks: the running tasks; DELETE api/admin_tasks/{id} kills one.</summary>
    public class Admin_TasksController : AdminApiController
    {
        public Admin_TasksController(IModuleManager moduleManager) : base(moduleManager) { }

        public IList<ActionTaskInfo> Get()
        {
            return myModuleManager.RunningTasksInfo;
        }

        public void Delete(string id)
        {
            myModuleManager.KillTaskByID(id);
        }
    }

    /// <summary>GET api/admin_pools: the databases' pools, running and queued.</summary>
    public class Admin_PoolsController : AdminApiController
    {
        public Admin_PoolsController(IModuleManager moduleManager) : base(moduleManager) { }

        public IList<PoolInfo> Get()
        {
            return myModuleManager.PoolsInfo;
        }
    }

    /// <summary>GET api/admin_accesstokens: the licensed connections; DELETE ?company=…&amp;accessToken=… quits one.</summary>
    public class Admin_AccessTokensController : AdminApiController
    {
        public Admin_AccessTokensController(IModuleManager moduleManager) : base(moduleManager) { }

        public IList<AccessTokenInfo> Get()
        {
            return myModuleManager.AccessTokensInfo;
        }

        public bool Delete(string company, string accessToken)
        {
            return myModuleManager.QuitClient(company, accessToken);
        }
    }

    /// <summary>GET api/admin_logs?limit=N: the newest N requests; GET api/admin_logs/{id}: one with its data.</summary>
    public class Admin_LogsController : AdminApiController
    {
        public Admin_LogsController(IModuleManager moduleManager) : base(moduleManager) { }

        public IList<RequestLogEntry> GetLogs(int limit)
        {
            return myModuleManager.GetLogsReverseOrder(limit);
        }

        public RequestLogEntry Get(int id)
        {
            RequestLogEntry entry = myModuleManager.GetLog(id);
            if (entry == null)
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, "No log entry " + id));
            return entry;
        }
    }

    /// <summary>GET api/admin_statistics: calls, errors and times per controller method.</summary>
    public class Admin_StatisticsController : AdminApiController
    {
        public Admin_StatisticsController(IModuleManager moduleManager) : base(moduleManager) { }

        public List<RequestStatistics> Get()
        {
            return myModuleManager.GetPageStatitics();
        }
    }

    /// <summary>POST api/admin_modules (a ModuleInfo with the ZIP package) installs; DELETE api/admin_modules/{name} removes.</summary>
    public class Admin_ModulesController : AdminApiController
    {
        public Admin_ModulesController(IModuleManager moduleManager) : base(moduleManager) { }

        public string Post(ModuleInfo module)
        {
            myModuleManager.InstallModule(module);
            return module.ModuleName;
        }

        public void Delete(string id)
        {
            myModuleManager.RemoveModule(id);
        }
    }

    /// <summary>GET api/admin_apis: the loaded controllers' actions with their documentation.</summary>
    public class Admin_ApisController : AdminApiController
    {
        public Admin_ApisController(IModuleManager moduleManager) : base(moduleManager) { }

        public IEnumerable<object> Get()
        {
            return Configuration.Services.GetApiExplorer().ApiDescriptions.Select(api => new
            {
                Method = api.HttpMethod.Method,
                Path = api.RelativePath,
                api.Documentation,
                Parameters = api.ParameterDescriptions.Select(p => new { p.Name, p.Documentation })
            });
        }
    }
}

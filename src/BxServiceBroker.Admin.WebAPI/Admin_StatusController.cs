using System.Web.Http;
using BxServiceBroker.Admin.Data;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker.Admin.WebAPI
{
    /// <summary>GET api/admin_status: the broker's status.</summary>
    public class Admin_StatusController : ApiController
    {
        private readonly IModuleManager myModuleManager;

        public Admin_StatusController(IModuleManager moduleManager)
        {
            myModuleManager = moduleManager;
        }

        public StatusInfo Get()
        {
            return myModuleManager.GetStatusInfo();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Web.Http.Controllers;
using BxServiceBroker.Admin.Data;

namespace BxServiceBrokerWebAPIBase
{
    /// <summary>The broker's module manager, registered in Unity for modules and the admin module.</summary>
    public interface IModuleManager
    {
        StatusInfo GetStatusInfo();
        IList<ActionTaskInfo> RunningTasksInfo { get; }
        void KillTaskByID(string id);
        IList<PoolInfo> PoolsInfo { get; }
        IList<AccessTokenInfo> AccessTokensInfo { get; }
        bool QuitClient(string company, string accessToken);
        IList<RequestLogEntry> GetLogsReverseOrder(int limit);
        RequestLogEntry GetLog(int id);
        List<RequestStatistics> GetPageStatitics();
        void InstallModule(ModuleInfo module);
        void RemoveModule(string module);
        bool CheckPassword(String userPwd);
    }

    /// <summary>Handed to a module's SetConnectionManager.</summary>
    public interface IWebAPIConnectionManager
    {
        ServicesContainer GetServices();
    }

    /// <summary>What the licence check reads of a running task.</summary>
    public interface IActionTaskInfoAccess
    {
        string Company { get; }
        string Username { get; }
        string AccessToken { get; }
        string ClientAddress { get; }
        string ClientDeviceID { get; }
        string ClientDeviceName { get; }
        string ClientProcessID { get; }
        string ClientProcessUser { get; }
    }

    /// <summary>Implemented by a module class to take part in the broker's licence check.</summary>
    public interface IWebAPIModuleAccessChecker
    {
        bool CheckCompany(IActionTaskInfoAccess ti);
        string GetModule(IActionTaskInfoAccess ti);
        bool CheckAccess(IActionTaskInfoAccess ti);
    }

    /// <summary>Describes a module action for the API list.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class WebAPIDescription : Attribute
    {
        public string Text { get; private set; }

        public WebAPIDescription(string text)
        {
            Text = text;
        }
    }
}

/*
 * Holds the broker's settings, read from the configuration entry with id "BXServiceBroker" and
 * exposed through the lazily created singleton Me. The constructor loads that entry and turns its
 * parameters into typed properties with defaults. RegisterConfigurationDefinition writes the
 * parameter definitions when the entry is missing or lacks newer parameters. SetForcePort and
 * OverrideModules change in-memory values only, while RegisterInstalledModule and
 * UnregisterInstalledModule reload the entry, edit its MODULES value and save it.
 */
using BxServiceLib.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Web.Http.SelfHost;

namespace BxServiceBroker
{
    public class BrokerConfiguration
    {
        #region BxService

        public const string BXSERVICEID = "BXServiceBroker";

        public const string BXSERVICE_WINDOWSSERVICENAME = "BXServiceBroker";
        #endregion

        #region Singleton

        private static BrokerConfiguration theInstance;
        /// <summary>
        /// The first access runs the constructor, which throws if the entry is missing; theInstance
        /// then stays null, so a later access tries again.
        /// </summary>
        public static BrokerConfiguration Me
        {
            get
            {
                if (theInstance == null)
                    theInstance = new BrokerConfiguration();

                return theInstance;
            }
        }

        #endregion

        #region CONST

        public const string CONFENTRY_PORT = "PORT";
        public const string CONFENTRY_SSLPORT = "SSLPORT";
        const string CONFENTRY_MODULES = "MODULES";
        const string CONFENTRY_KILLTIME = "KILLTIME";
        const string CONFENTRY_KILLLONGTIME = "KILLLONGTIME";
        const string CONFENTRY_KILLMEMORY = "KILLMEMORY";
        const string CONFENTRY_DEBUGWRITELINELOG = "DEBUGWRITELINELOG";
        const string CONFENTRY_DISCOVERY = "DISCOVERY";
        const string CONFENTRY_SSLENABLE = "SSLENABLE";
        public const string CONFENTRY_EXITIFANYMODULELOADINGFAILS = "EXITIFANYMODULELOADINGFAILS";
        const string CONFENTRY_LOGCOMMDATA = "LOGCOMMDATA";
        const string CONFENTRY_CONCURRENTTASKS = "CONCURRENTTASKS";
        #endregion

        #region Properties

        public int KillTimeSeconds { get; private set; }
        public int KillLongTimeSeconds { get; private set; }
        public int KillMemoryMegabytes { get; private set; }

        public Uri BaseAddress { get; private set; }
        public Uri BaseAddressSSL { get; private set; }

        public List<string> ModuleList { get; private set; }
        public BxServiceConfigurationManager ServiceConfiguration { get; private set; }
        public ServiceEntry ServiceEntry { get; private set; }

        public bool DebugWritelineLogging { get; private set; }

        public bool DiscoveryService { get; private set; }
        public bool SSLEnable { get; private set; }
        public bool LogCommunicationDataDetails { get; private set; }
        public bool ExitIfAnyModuleLoadingFails { get; set; }
        public int ConcurrentTasks { get; private set; }

        #endregion

        #region Configuration operation

        /// <summary>
        /// Replaces both ServiceConfiguration and ServiceEntry with freshly loaded objects, and
        /// throws when the broker's entry is absent.
        /// </summary>
        protected void LoadConf()
        {
            ServiceConfiguration = new BxServiceConfigurationManager();
            ServiceConfiguration.Load();

            var ent = ServiceConfiguration.GetConfigurationForService(BXSERVICEID);
            if (ent == null) throw new Exception("Cannot load service configuration");
            ServiceEntry = ent;
        }

        /// <summary>
        /// Only a case-insensitive "true" yields true, so a present value such as "1" or "yes"
        /// gives false rather than the default; a missing parameter gives the default.
        /// </summary>
        protected bool GetParameterBool(string name, bool defaultValue)
        {
            if (ServiceEntry.GetParameter(name) != null)
                return ServiceEntry.GetParameter(name).ToLower() =="true";
            else
                return defaultValue;
        }

        public BrokerConfiguration()
        {
            LoadConf();

            BaseAddress = new Uri("http://localhost:" + ServiceEntry.GetParameterInt(CONFENTRY_PORT, 50231));
            BaseAddressSSL = new Uri("https://localhost:" + ServiceEntry.GetParameterInt(CONFENTRY_SSLPORT, 50232));

            // Empty entries are kept here, so an empty MODULES value gives one empty string
            // followed by the admin DLL.
            ModuleList = new List<string>(
                ServiceEntry.GetParameter(CONFENTRY_MODULES).Split(new char[] { ',' }));
            ModuleList.Add("BxServiceBroker.Admin.WebAPI.dll");

            KillTimeSeconds = ServiceEntry.GetParameterInt(CONFENTRY_KILLTIME, 30);
            KillLongTimeSeconds = ServiceEntry.GetParameterInt(CONFENTRY_KILLLONGTIME, 300);
            KillMemoryMegabytes = ServiceEntry.GetParameterInt(CONFENTRY_KILLMEMORY, 1000);

            DebugWritelineLogging = GetParameterBool(CONFENTRY_DEBUGWRITELINELOG, false);
            DiscoveryService = GetParameterBool(CONFENTRY_DISCOVERY, true);
            SSLEnable = GetParameterBool(CONFENTRY_SSLENABLE, false);
            LogCommunicationDataDetails = GetParameterBool(CONFENTRY_LOGCOMMDATA, false);
            // This flag goes through the entry's own GetParameterBool rather than the local
            // helper. Its fallback is false, while the registered definition's default is "true".
            ExitIfAnyModuleLoadingFails = ServiceEntry.GetParameterBool(CONFENTRY_EXITIFANYMODULELOADINGFAILS, false);

            // Per the registered description, 0 means concurrency is not limited.
            ConcurrentTasks = ServiceEntry.GetParameterInt(CONFENTRY_CONCURRENTTASKS, 0);
        }

        /// <summary>
        /// Register configuration definition
        /// </summary>
        public static void RegisterConfigurationDefinition()
        {
            // When the entry exists, a legacy Windows service name is renamed to "BXServiceBroker"
            // and saved. The method then returns unless EXITIFANYMODULELOADINGFAILS or LOGCOMMDATA
            // is missing, in which case a new entry carrying every definition and default is
            // registered.
            BxServiceConfigurationManager conf = BxServiceConfigurationManager.LoadInstance();
            conf.Load();
            if (conf.GetConfigurationForService(BXSERVICEID) != null)
            {
                ServiceEntry ent = conf.GetConfigurationForService(BXSERVICEID);
                if (ent.WindowsServiceName.ToLower() == "Aldero Service Broker".ToLower())
                {
                    ent.WindowsServiceName = "BXServiceBroker";
                    conf.Save();
                }

                bool create = false;

                if (ent.Parameters.Find(x => x.Name == CONFENTRY_EXITIFANYMODULELOADINGFAILS) == null ||
                    ent.Parameters.Find(x => x.Name == CONFENTRY_LOGCOMMDATA) == null)
                    create = true;

                if (!create)
                    return;
            }

            ServiceEntry ent2 = new ServiceEntry(BXSERVICEID);
            ent2.Name = "BxServiceBroker";
            ent2.Type = "winservice";
            ent2.WindowsServiceName = "BXServiceBroker";
            ent2.LogFilename = @"[APPLICATIONDATA]\BX\Logs\BxServiceBroker-[WILDCARD].log";
            ent2.DefineParameter(CONFENTRY_PORT, "Port to listen on", ConfValueTypes.Integer, "50231");
            ent2.DefineParameter(CONFENTRY_SSLPORT, "SSL Port to listen on", ConfValueTypes.Integer, "50232");
            ent2.DefineParameter(CONFENTRY_MODULES, "Modules to load (comma separated list)", ConfValueTypes.String, "");
            ent2.DefineParameter(CONFENTRY_KILLTIME, "Kill time (seconds)", ConfValueTypes.Integer, "30");
            ent2.DefineParameter(CONFENTRY_KILLLONGTIME, "Kill long time (seconds)", ConfValueTypes.Integer, "300");
            ent2.DefineParameter(CONFENTRY_KILLMEMORY, "Kill on memory usage (mbytes)", ConfValueTypes.Integer, "1000");
            ent2.DefineParameter(CONFENTRY_DEBUGWRITELINELOG, "Debug writeline log? (true/false)", ConfValueTypes.Boolean, "false");
            ent2.DefineParameter(CONFENTRY_DISCOVERY, "Server discovery enable? (true/false)", ConfValueTypes.Boolean, "true");
            ent2.DefineParameter(CONFENTRY_SSLENABLE, "HTTPS enable? (true/false)", ConfValueTypes.Boolean, "false");
            ent2.DefineParameter(CONFENTRY_EXITIFANYMODULELOADINGFAILS, "Exit if any module loading fails", ConfValueTypes.Boolean, "true");
            ent2.DefineParameter(CONFENTRY_LOGCOMMDATA, "Record comm.data details in memory", ConfValueTypes.Boolean, "false");
            ent2.DefineParameter(CONFENTRY_CONCURRENTTASKS, "Concurrent tasks (piece)[0-not limited]", ConfValueTypes.Integer, "0");


            conf.RegisterService(ent2);
        }

        #endregion

        /// <summary>
        /// Only the HTTP address changes and nothing is saved; SSLEnable is switched off while
        /// BaseAddressSSL keeps its configured port.
        /// </summary>
        public void SetForcePort(int port)
        {
            BaseAddress = new Uri("http://localhost:" + port);
            SSLEnable = false;
        }

        /// <summary>
        /// In-memory only; like the constructor, it keeps empty entries and appends the admin DLL.
        /// </summary>
        public void OverrideModules(string modules)
        {
            ModuleList = new List<string>(modules.Split(new char[] { ',' }));
            ModuleList.Add("BxServiceBroker.Admin.WebAPI.dll");
        }

        #region Server control by the app itself

        public void UnregisterInstalledModule(string moduleName)
        {
            RegisterOrUnregisterInstalledModule(moduleName, false);
        }
        public void RegisterInstalledModule(string moduleName)
        {
            RegisterOrUnregisterInstalledModule(moduleName, true);
        }

        /// <summary>
        /// Reloads the configuration first, so the edit starts from the saved MODULES value rather
        /// than an overridden ModuleList. Here empty entries are dropped ("A.dll,,B.dll" becomes
        /// A.dll and B.dll) and the admin DLL is not appended. Adding skips a name already present,
        /// and removing deletes its first occurrence.
        /// </summary>
        protected void RegisterOrUnregisterInstalledModule(string moduleName, bool register)
        {
            LoadConf();

            ModuleList = new List<string>(
                ServiceEntry.GetParameter(CONFENTRY_MODULES).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            if (register)
            {
                if (!ModuleList.Contains(moduleName)) ModuleList.Add(moduleName);
            }
            else
            {
                if (ModuleList.Contains(moduleName)) ModuleList.Remove(moduleName);
            }

            foreach (var x in this.ServiceEntry.Parameters)
            {
                if (x.Name == CONFENTRY_MODULES)
                {
                    // E.g. registering "C.dll" into "A.dll,B.dll" writes "A.dll,B.dll,C.dll".
                    x.Value = string.Join(",", ModuleList.ToArray());
                }
            }

            // Saves the whole reloaded configuration, including the new MODULES value.
            this.ServiceConfiguration.Save();
        }

        #endregion
    }
}

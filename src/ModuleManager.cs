/*
 * Loads the broker's module assemblies at startup, wires them up through reflection, and then
 * tracks runtime state: running tasks, per-database pools, per-company license connections and
 * request statistics. Initialize must run first. It builds one pool and one empty access-token map
 * per configured database. It then locates each configured module DLL, loads it and hands it to
 * InitializeModule, which calls conventionally named methods on every exported type that has an
 * Initialize method. At request time CheckLicense admits or refuses access tokens against
 * per-module limits, and TaskStarted and TaskEnded maintain the running-task table and statistics.
 * The admin properties return copies built under myTaskLock or myAccessTokenLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using Microsoft.Practices.Unity;
using BxServiceLib.Configuration;
using static BxServiceBroker.BxServiceBrokerMain;
using NLog;
using BxServiceBroker.Admin.Data;
using BxServiceBroker.Broker;
using BxServiceBrokerWebAPIBase;
using BxServiceLib.Config.Catalog;
namespace BxServiceBroker
{
    public class ModuleManager : IModuleManager, IWebAPIConnectionManager
    {
        /// <summary>
        /// Appended to a module name when searching a module's own subfolder, so an entry "Foo" can
        /// match "Foo.webapi.dll".
        /// </summary>
        protected const string DEFAULTWEBAPIDLLSUFFIX = ".webapi.dll";
        protected const string DEFAULTDLLSUFFIX = ".dll";
        /// <summary>
        /// Subfolder of the common application data directory that holds installed modules, each
        /// optionally in its own folder.
        /// </summary>
        protected const string MODULESSUBDIR = "Modules";
        protected const string PARAM_ADMINPWD = "ADMINPWD";
        /// <summary>
        /// Passed to GetCommonApplicationDataPath to form the user data root that MODULESSUBDIR is
        /// combined with.
        /// </summary>
        protected const string USERDATASUBDIR = "BX\\BX Service Broker";
        private static NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so the counters are shared by every ModuleManager; the constructor resets them
        /// to zero.
        /// </summary>
        public static int myRequestsServed;
        public static double myTotalTime;
        public List<Assembly> Assemblies { get; private set; }
        public List<String> Modules { get { return BrokerConfiguration.Me.ModuleList; } }
        protected RequestLogger myRequestLogger;
        public Dictionary<string, RequestStatistics> myRequestStatistics;
        protected DateTimeOffset myStartTime;
        public int RequestsServed { get { return myRequestsServed; } }
        /// <summary>
        /// Integer average over all served requests, e.g. 3 requests totalling 250 ms give 83;
        /// returns 0 before the first request to avoid dividing by zero.
        /// </summary>
        public int RequestsAvgMillis { get { return myRequestsServed == 0 ? 0 : (int)(myTotalTime / myRequestsServed); } }
        /// <summary>
        /// Per-database execution pool; entryLock guards queuedTasks and runningTasks, whose values
        /// are task IDs resolved through GetTaskByID.
        /// </summary>
        public class PoolEntry
        {
            public String name;
            public readonly object entryLock;
            public readonly object waitLock;
            public readonly Queue<string> queuedTasks;
            public readonly Dictionary<string, string> runningTasks;
            public PoolEntry()
            {
                entryLock = new object();
                waitLock = new object();
                queuedTasks = new Queue<string>();
                runningTasks = new Dictionary<string, string>();
            }

        }
        /// <summary>
        /// One client connection counted against a license module, keyed by its access token and
        /// refreshed on each successful license check.
        /// </summary>
        public class AccessTokenEntry
        {
            public String accessToken;
            public DateTimeOffset lastAccess;
            public String userName;
            public String clientAddress;
            public String clientDeviceID;
            public String clientDeviceName;
            public String clientProcessID;
            public String clientProcessUser;
            public AccessTokenEntry()
            {

            }
        }
        /// <summary>
        /// Connection limit and live connections for one license module of one company (database),
        /// filled by GetMaxConcurrentConnections during module initialization.
        /// </summary>
        public class AccessTokenContainer
        {
            public String licenseModule;
            public String company;
            public int maxConcurrentConnection;
            public Dictionary<String, AccessTokenEntry> connections;
            public AccessTokenContainer()
            {
                connections = new Dictionary<string, AccessTokenEntry>();
            }
        }
        /// <summary>
        /// Keyed by database name, one entry per database in the configuration, created in
        /// Initialize.
        /// </summary>
        protected Dictionary<string, PoolEntry> myPools;
        /// <summary>
        /// Database name, then license module name, then the container for that pair; the inner
        /// dictionaries start empty and are filled during InitializeModule.
        /// </summary>
        protected Dictionary<string, Dictionary<string, AccessTokenContainer>> myAccessTokens;
        protected readonly Object myAccessTokenLock; // For access tokens.
        public Dictionary<string, PoolEntry> Pools { get { return myPools; } }
        public Dictionary<string, Dictionary<string, AccessTokenContainer>> AccessTokens { get { return myAccessTokens; } }
        public object AccessTokenLock { get { return myAccessTokenLock; } }
        /// <summary>
        /// Also taken by GetPageStatitics and by TaskEnded while it updates myRequestStatistics.
        /// </summary>
        protected readonly Object myTaskLock; // For both pools and running tasks..
        protected Dictionary<string, ActionTaskInfo> myRunningTasks;
        protected ServiceEntry myServiceEntry;

        protected List<string> myAssemblyDirs;
        protected BxServiceConfigurationManager myServiceConfigurationManager;
        protected List<ModuleInfo> myModuleInfo;
        private RunParameters myRunParams;


        public ModuleManager()
        {
            myRequestsServed = 0;
            myTotalTime = 0;
            myStartTime = DateTimeOffset.Now;
            myTaskLock = new object(); 
            myAccessTokenLock = new object();
            myRunningTasks = new Dictionary<string, ActionTaskInfo>();
            myRequestStatistics = new Dictionary<string, RequestStatistics>();
            myModuleInfo = new List<ModuleInfo>();
            myPools = new Dictionary<string, PoolEntry>();
            myAccessTokens = new Dictionary<string, Dictionary<string, AccessTokenContainer>>();
        }
        public static string GetVersionStringFromAssembly(Assembly ass)
        {
            System.Version v = ass.GetName().Version;
            if (v.Major >= 2020)
            { // New format is year, month-of-year, date, running-number: "2020.6.5.2"
                return String.Format("{0:D4}.{1:D2}.{2:D2}.{3:D4}", v.Major, v.Minor, v.Build, v.Revision);                    
            }

            if (v.Major > 5)
            {
                return String.Format("{0:D2}.{1:D2}.{2:D5}.{3:D5}", v.Major, v.Minor, v.Build, v.Revision);
            }
            else
            {
                System.DateTime date = new System.DateTime(2000, 1, 1).Add(
                            new System.TimeSpan(
                            TimeSpan.TicksPerDay * v.Build // days
                            + 20000000L * v.Revision) // 2 sec
                        );
                if (v.Build == 0) return v.ToString(3);
                else return String.Format("{0} ({1})", v.ToString(3), date.ToString("yyyy-MM-dd"));
            }
        }
        /// <summary>
        /// Keyed by the checker's assembly full name, which is also the key CheckLicense expects as
        /// its module argument.
        /// </summary>
        protected Dictionary<string, IWebAPIModuleAccessChecker> myLicenseCheckers;
        /// <summary>
        /// Must be called once before any other member that reads pools, tokens, checkers or
        /// Assemblies. A second call would throw on the duplicate database keys added to myPools.
        /// </summary>
        public void Initialize(IUnityContainer container, BxServiceConfigurationManager bxServiceConfigurationManager,
            ServiceEntry serviceEntry, int forcePort)
        {
            myRequestLogger = container.Resolve<RequestLogger>();
            myServiceConfigurationManager = bxServiceConfigurationManager;

            myServiceEntry = serviceEntry;
            Logger.Info("Initializing pools...");
            // Pools and access-token maps are created before modules load because InitializeModule
            // indexes myAccessTokens by database name and throws KeyNotFoundException for a
            // database missing here.
            foreach (DatabaseEntry de in myServiceConfigurationManager.DatabaseConfig.Databases)
            {
                // Create pools...
                PoolEntry pe = new PoolEntry();
                pe.name = de.DatabaseName;
                myPools.Add(de.DatabaseName, pe);

                // Create access token collection
                Dictionary<String, AccessTokenContainer> actc = new Dictionary<String, AccessTokenContainer>();
                myAccessTokens.Add(de.DatabaseName, actc);
            }
            Logger.Info("Initializing modules...");

            Assemblies = new List<Assembly>();
            myLicenseCheckers = new Dictionary<string, IWebAPIModuleAccessChecker>();

            // Find directory of this module

            String currdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            String userDataDir = BxServiceLib.Base.Util.GetCommonApplicationDataPath(USERDATASUBDIR, true);
            String moduledir = Path.Combine(userDataDir, MODULESSUBDIR);
            Logger.Info("Module base directory: {0}", moduledir);
            myAssemblyDirs = new List<string>();
            myAssemblyDirs.Add(currdir);
            myAssemblyDirs.Add(moduledir);
            // Each configured entry yields exactly one ModuleInfo: status "OK" when loaded, or the
            // error text when the file is missing or loading fails.
            foreach (String moduleEntry in BrokerConfiguration.Me.ModuleList)
            {
                if (String.IsNullOrEmpty(moduleEntry)) continue;

                String moduleName = moduleEntry;
                String optsubdir = null;
                // If the module name contains a directory name, separate it.
                if (moduleName.Contains(Path.DirectorySeparatorChar))
                {
                    optsubdir = Path.GetDirectoryName(moduleName);
                    moduleName = Path.GetFileName(moduleName);
                }
                ModuleInfo mi = new ModuleInfo();
                mi.ModuleName = moduleName;
                mi.RunStatus = "OK";
                mi.Version = "";
                Logger.Info("Module: " + moduleName);
                string moduledllfile = moduleName;
                // Because module can be either application or system module
                // we look in both system and applications directories
                String searchdir = currdir;
                if (optsubdir != null)
                {
                    searchdir = optsubdir;
                    if (myAssemblyDirs.Contains(searchdir) == false) myAssemblyDirs.Add(searchdir);
                }
                // Search order: the explicit or executable folder, then the Modules folder, then a
                // per-module subfolder of Modules.
                if (!File.Exists(Path.Combine(searchdir, moduledllfile)))
                {
                    searchdir = moduledir;
                    if (!File.Exists(Path.Combine(searchdir, moduledllfile)))
                    {
                        // The subfolder is the file name up to its first dot, e.g. "Foo.Bar.dll"
                        // is searched in Modules\Foo.
                        String subdir = Path.GetFileNameWithoutExtension(moduledllfile);
                        if (subdir.Contains('.')) subdir = subdir.Substring(0, subdir.IndexOf('.'));
                        searchdir = Path.Combine(moduledir, subdir);
                        // The two suffix probes run in sequence: if "Foo.webapi.dll" exists the
                        // name becomes that, and the second probe then tests "Foo.webapi.dll.dll";
                        // otherwise it tests "Foo.dll".
                        if (File.Exists(Path.Combine(searchdir, moduledllfile + DEFAULTWEBAPIDLLSUFFIX)))
                        {
                            moduledllfile += DEFAULTWEBAPIDLLSUFFIX;
                        }
                        if (File.Exists(Path.Combine(searchdir, moduledllfile + DEFAULTDLLSUFFIX)))
                        {
                            moduledllfile += DEFAULTDLLSUFFIX;
                        }

                        if (!File.Exists(Path.Combine(searchdir, moduledllfile)))
                        {
                            String err = String.Format("Module file not found: {0} search directories={1}",
                                moduledllfile, moduledir + ";" + searchdir);
                            mi.RunStatus = err;
                            Logger.Error(err);
                            myModuleInfo.Add(mi);
                            continue; // ERROR: File not found.
                        }
                        if (myAssemblyDirs.Contains(searchdir) == false) myAssemblyDirs.Add(searchdir);
                    }
                }
                String fullpath = Path.Combine(searchdir, moduledllfile);
                try
                {
                    // Any exception from loading or from the reflective calls in InitializeModule
                    // lands in the catch below, so one bad module does not stop the others.
                    Assembly ass = Assembly.LoadFrom(fullpath);
                    mi.Version = GetVersionStringFromAssembly(ass);
                    
                    Logger.Info("Module: " + moduleName + ", Version: " + mi.Version);
                    InitializeModule(ass, container, bxServiceConfigurationManager, serviceEntry, forcePort);
                    // Only added after InitializeModule completes, so BrokerReady never reaches a
                    // module whose initialization threw. Registrations made by its earlier types
                    // still remain.
                    Assemblies.Add(ass);
                }
                catch (Exception ex)
                {
                    String err = String.Format("Module load error. Module={0} Error={1}", moduleName, ex.ToString());
                    mi.RunStatus = err;
                    Logger.Error(err);
                }
                myModuleInfo.Add(mi);
            }            
            Logger.Info("Initialization done");
        }

        /// <summary>
        /// For every exported type with a public Initialize method, creates an instance through its
        /// parameterless constructor and invokes Initialize with the container and this service's
        /// databases. The same instance then receives the optional SetPorts, SetConnectionManager
        /// and GetMaxConcurrentConnections calls. Types without Initialize are ignored entirely.
        /// </summary>
        protected void InitializeModule(Assembly ass, IUnityContainer container, BxServiceConfigurationManager bxServiceConfigurationManager,
            ServiceEntry serviceEntry, int forcePort)
        {
            foreach (Type type in ass.GetExportedTypes())
            {
                // Use reflection and find Initialize method from the module assembly.
                MethodInfo mi = type.GetMethod("Initialize");
                if (mi != null)
                {
                    object typeObject = Activator.CreateInstance(type, null);
                    Object[] args = new object[] { container, DatabaseEntry.FromList(bxServiceConfigurationManager.GetDatabasesForService(serviceEntry.ID)) };
                    mi.Invoke(typeObject, args);

                    // FIRST PASS ONLY LICENSE CHECKERS: 
                    // If this is an instance of the IModuleAccessChecker then add an instance of it
                    // to the myLicenceCheckers collection for a given module
                    if (typeObject is IWebAPIModuleAccessChecker)
                    {
                        // Dictionary.Add throws if a second checker type in the same assembly is
                        // found, which aborts the rest of that module's initialization.
                        myLicenseCheckers.Add(typeObject.GetType().Assembly.FullName, ((IWebAPIModuleAccessChecker)typeObject));
                    }
                    MethodInfo setPortsFunction = type.GetMethod("SetPorts");
                    if (setPortsFunction != null)
                    {
                        // Defaults are 50231 and 50232 unless the service entry sets PORT and
                        // SSLPORT.
                        int port = serviceEntry.GetParameterInt("PORT", 50231);
                        int sslport = serviceEntry.GetParameterInt("SSLPORT", 50232);
                        // A positive forcePort replaces the plain port and sets the SSL port to 0;
                        // for example forcePort 8080 passes (8080, 0).
                        if (forcePort > 0)
                        {                    
                            port = forcePort;
                            sslport = 0;
                        }
                        Object[] ports = new Object[] { port, sslport };
                        setPortsFunction.Invoke(typeObject, ports);
                    }
                    // This interface allows modules to use connect to other web services
                    MethodInfo setConnectionManagerFunction = type.GetMethod("SetConnectionManager");
                    if (setConnectionManagerFunction != null)
                    {
                        Object[] cmo = new Object[] { this };
                        setConnectionManagerFunction.Invoke(typeObject, cmo);
                    }
                    // SECOND PASS:
                    // Anyway, supply list of per company maximum concurrent users for this assembly
                    MethodInfo getMaxConcurrentConnectionsFunction = type.GetMethod("GetMaxConcurrentConnections");
                    if (getMaxConcurrentConnectionsFunction != null)
                    {
                        // Every database of the service must exist in myAccessTokens, and each
                        // license module name may appear only once per database across all
                        // modules, or Add throws.
                        foreach (String cmp in serviceEntry.Databases)
                        {
                            Dictionary<String, AccessTokenContainer> actc = myAccessTokens[cmp];

                            Object[] oa = new Object[] { cmp };
                            // The returned map is license module name to maximum concurrent
                            // connections; a null result leaves that database's map unchanged.
                            var licMods = (Dictionary<string, int>)getMaxConcurrentConnectionsFunction.Invoke(typeObject, oa);
                            if (licMods != null)
                            {
                                foreach (KeyValuePair<string, int> kvp in licMods)
                                {
                                    AccessTokenContainer act = new AccessTokenContainer();
                                    act.company = cmp;
                                    act.licenseModule = kvp.Key;
                                    act.maxConcurrentConnection = kvp.Value;
                                    actc.Add(act.licenseModule, act);
                                }
                            }
                        }
                    }
                }
            }
        }
        /*
         * Call all the modules to advice them that broker is now ready and running
         */
        public void BrokerReady(IUnityContainer container)
        {
            foreach (Assembly ass in Assemblies)
            {
                foreach (Type type in ass.GetExportedTypes())
                {
                    // Use reflection and find BrokerReady method from the module assembly.
                    MethodInfo mi = type.GetMethod("BrokerReady");
                    if (mi != null)
                    {
                        object typeObject = container.Resolve(type);
                        Object[] args = new object[] { container };
                        mi.Invoke(typeObject, args);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the access token in ti may use the module whose assembly full name is
        /// given, and reports the configured limit through maxConcurrent. It returns true without
        /// counting when no checker is registered for module or when CheckCompany returns false;
        /// maxConcurrent then stays -1.
        /// </summary>
        public bool CheckLicense(string module, IActionTaskInfoAccess ti, out int maxConcurrent)
        {
            maxConcurrent = -1;
            if (myLicenseCheckers.ContainsKey(module))
            {
                // Update the time on other entries 
                DateTimeOffset now = DateTimeOffset.Now;
                if (myLicenseCheckers[module].CheckCompany(ti))
                {
                    // A null license module means the request needs no license slot; the else
                    // branch below then only refreshes lastAccess on this token in every container
                    // of the company.
                    String modu = myLicenseCheckers[module].GetModule(ti);
                    if (modu != null)
                    {
                        lock (myAccessTokenLock)
                        {
                            Dictionary<String, AccessTokenContainer> actcontainer = null;
                            if (myAccessTokens.TryGetValue(ti.Company, out actcontainer))
                            {
                                // Check against all
                                AccessTokenContainer atc = null;
                                if (actcontainer.TryGetValue(modu, out atc))
                                {
                                    maxConcurrent = atc.maxConcurrentConnection;
                                    // With a limit of -999 the decision goes to the checker's
                                    // CheckAccess and no connection entry is recorded.
                                    if (atc.maxConcurrentConnection == -999)
                                    {
                                        return myLicenseCheckers[module].CheckAccess(ti);
                                    }
                                    AccessTokenEntry ate = null;
                                    // A token already counted is always re-admitted, even if the
                                    // limit has since been reached.
                                    if (atc.connections.TryGetValue(ti.AccessToken, out ate))
                                    {
                                        ate.lastAccess = now;
                                        return true;
                                    }
                                    // Not found. Check the maximum
                                    if (atc.maxConcurrentConnection == -888 ||
                                        ((atc.maxConcurrentConnection > 0) && (atc.connections.Count < atc.maxConcurrentConnection)))
                                    {
                                        ate = new AccessTokenEntry();
                                        ate.accessToken = ti.AccessToken;
                                        ate.lastAccess = now;
                                        ate.userName = ti.Username;
                                        ate.clientAddress = ti.ClientAddress;
                                        ate.clientDeviceID = ti.ClientDeviceID;
                                        ate.clientDeviceName = ti.ClientDeviceName;
                                        ate.clientProcessID = ti.ClientProcessID;
                                        ate.clientProcessUser = ti.ClientProcessUser;
                                        atc.connections.Add(ti.AccessToken, ate);
                                        return true;

                                    }
                                    return false; // Denied
                                }

                                // Inconsistiency in module between different access tokens... 
                                // Company exist, but not licensed module
                                String err = String.Format("Missing license module between access tokens error. Module={0} Company={1} LicenseModule={2}",
                                    module, ti.Company, modu);
                                Logger.Error(err);
                                return false;
                            }
                            // Inconsistiency between different modules... Company !exist
                            String err1 = String.Format("Missing company between access tokens error. Module={0} Company={1}",
                                module, ti.Company);
                            Logger.Error(err1);
                            return false;
                        }
                    }
                    else
                    {
                        Dictionary<String, AccessTokenContainer> actc = null;

                        lock (myAccessTokenLock)
                        {
                            if (myAccessTokens.TryGetValue(ti.Company, out actc))
                            {
                                foreach (AccessTokenContainer acnt in actc.Values)
                                {
                                    AccessTokenEntry ate = null;
                                    if (acnt.connections.TryGetValue(ti.AccessToken, out ate))
                                    {
                                        ate.lastAccess = now;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Only unregisters the module from the broker configuration; the loaded assembly, its
        /// checkers and its ModuleInfo entry stay in place for this run.
        /// </summary>
        public void RemoveModule(string module)
        {
            Logger.Info("Module remove started... ({0})", module);
            BrokerConfiguration.Me.UnregisterInstalledModule(module);            
            Logger.Info("Module removed");
        }

        
        /// <summary>
        /// Installs from the package data and writes the installed name back into the caller's
        /// ModuleInfo. The new entry is marked RESTARTNEEDED because this instance loads modules
        /// only in Initialize.
        /// </summary>
        public void InstallModule(ModuleInfo module)
        {
            // --> Common install function... 
            module.ModuleName = BxSBModuleInstaller.InstallModule(module.InstallerPackageData);
            myModuleInfo.Add(new ModuleInfo()
            {
                ModuleName = module.ModuleName,
                RunStatus = "RESTARTNEEDED",
                Version = "?"
            });
        }
        /// <summary>
        /// Not locked itself; TaskEnded calls it while holding myTaskLock.
        /// </summary>
        internal void IncreaseRequestStats(double milliSecs)
        {
            myRequestsServed++;
            myTotalTime += milliSecs;
        }
        protected System.Web.Http.Controllers.ServicesContainer myServices;
        public void SetServices(System.Web.Http.Controllers.ServicesContainer servicesContainer)
        {
            myServices = servicesContainer;
        }
        public System.Web.Http.Controllers.ServicesContainer GetServices()
        {
            return myServices;
        }
        /// <summary>
        /// Returns a copy taken under myTaskLock, so callers can enumerate it while tasks start and
        /// end.
        /// </summary>
        public IList<ActionTaskInfo> RunningTasksInfo
        {
            get
            {
                lock (myTaskLock)
                {
                    return new List<ActionTaskInfo>(myRunningTasks.Values.ToArray());
                }
            }
        }
        /// <summary>
        /// Builds a snapshot per pool. Locks are taken as myTaskLock, then the pool's entryLock;
        /// GetTaskByID re-enters myTaskLock, which Monitor allows on the same thread. Taking these
        /// two locks elsewhere in the opposite order could deadlock.
        /// </summary>
        public IList<PoolInfo> PoolsInfo
        {
            get
            {
                IList<PoolInfo> pipool = new List<PoolInfo>();
                lock (myTaskLock)
                {
                    foreach (PoolEntry pe in myPools.Values)
                    {
                        PoolInfo pi = new PoolInfo();
                        pi.Company = pe.name;
                        pi.TaskInfo = new List<PoolTaskInfo>();
                        pi.QueueInfo = new List<PoolQueueInfo>();
                        // SECONDLY... LOCK Execution Lock.
                        lock (pe.entryLock)
                        {
                            foreach (String runningtaskid in pe.runningTasks.Values)
                            {
                                ActionTaskInfo ti = GetTaskByID(runningtaskid);
                                if (ti != null)
                                {
                                    PoolTaskInfo p = new PoolTaskInfo();
                                    p.ID = ti.ID;
                                    p.TaskName = ti.TaskName;
                                    p.Create = ti.Create;
                                    p.Start = ti.Start;
                                    p.TaskState = ti.TaskState;
                                    p.TaskMaxDuration = ti.TaskMaxDuration;
                                    p.Page = ti.Page;
                                    p.Company = ti.Company;
                                    p.Method = ti.Method;
                                    p.RequestUri = ti.RequestUri;
                                    p.Module = ti.Module;
                                    pi.TaskInfo.Add(p);
                                }
                            }
                            // Sequence numbers are 1-based and count only queued IDs still found
                            // in myRunningTasks, so skipped IDs leave no gaps.
                            int i = 0;
                            foreach (String taskidinqueue in pe.queuedTasks)
                            {
                                ActionTaskInfo ti = GetTaskByID(taskidinqueue);
                                if (ti != null)
                                {
                                    i++;
                                    PoolQueueInfo p = new PoolQueueInfo();
                                    p.Sequence = i;
                                    p.ID = ti.ID;
                                    p.TaskName = ti.TaskName;
                                    p.Create = ti.Create;
                                    p.TaskState = ti.TaskState;
                                    p.TaskMaxDuration = ti.TaskMaxDuration;
                                    p.Page = ti.Page;
                                    p.Company = ti.Company;
                                    p.Method = ti.Method;
                                    p.RequestUri = ti.RequestUri;
                                    p.Module = ti.Module;
                                    pi.QueueInfo.Add(p);
                                }
                            }
                        }
                        pipool.Add(pi);
                    }
                }
                return pipool;
            }
        }
        /// <summary>
        /// One AccessTokenInfo per company and license module pair, with copies of every connection
        /// entry, built under myAccessTokenLock.
        /// </summary>
        public IList<AccessTokenInfo> AccessTokensInfo
        {
            get
            {
                IList<AccessTokenInfo> pipool = new List<AccessTokenInfo>();
                lock (myAccessTokenLock)
                {
                    foreach (String company in myAccessTokens.Keys)
                    {
                        Dictionary<String, AccessTokenContainer> act = myAccessTokens[company];
                        foreach (String module in act.Keys)
                        {
                            AccessTokenContainer actc = act[module];
                            AccessTokenInfo ati = new AccessTokenInfo();
                            ati.Company = company;
                            ati.LicenseModule = module;
                            ati.MaxConcurrentConnections = actc.maxConcurrentConnection;
                            ati.ConnectionInfo = new List<AccessTokenConnectionInfo>();
                            foreach (AccessTokenEntry ate in actc.connections.Values)
                            {
                                AccessTokenConnectionInfo atci = new AccessTokenConnectionInfo();
                                atci.AccessToken = ate.accessToken;
                                atci.LastAccess = ate.lastAccess;
                                atci.UserName = ate.userName;
                                atci.ClientAddress = ate.clientAddress;
                                atci.ClientDeviceID = ate.clientDeviceID;
                                atci.ClientDeviceName = ate.clientDeviceName;
                                atci.ClientProcessID = ate.clientProcessID;
                                atci.ClientProcessUser = ate.clientProcessUser;
                                ati.ConnectionInfo.Add(atci);
                            }
                            pipool.Add(ati);
                        }
                    }
                }
                return pipool;
            }
        }
        /// <summary>
        /// Dictionary.Add throws if a task with the same ID is already registered.
        /// </summary>
        internal void TaskStarted(ActionTaskInfo ti)
        {
            lock (myTaskLock)
            {
                myRunningTasks.Add(ti.ID, ti);
            }
        }
        protected bool IsAdminPage(ActionTaskInfo ti)
        {
            // Case-insensitive prefix test, so "Admin_Status" counts as an admin page; a null Page
            // throws.
            return ti.Page.ToLower().StartsWith("admin_");
        }
        /// <summary>
        /// tot runs from creation and includes any wait before start, while tot2 runs from Start
        /// and is 0 if the task never started. tot2 feeds the global counters, ElapsedMilliseconds
        /// and per-page statistics. Admin pages are counted in RequestsServed but excluded from the
        /// request log and per-page statistics.
        /// </summary>
        internal void TaskEnded(ActionTaskInfo ti)
        {
            lock (myTaskLock)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                double tot = (now - ti.Create).TotalMilliseconds;
                double tot2 = ti.Start.HasValue ? (now - ti.Start.Value).TotalMilliseconds : 0;
                ti.ElapsedMilliseconds = (int)tot2;
                IncreaseRequestStats(tot2);
                myRunningTasks.Remove(ti.ID);
                if (!IsAdminPage(ti))
                {
                    myRequestLogger.LogAccess(ti, now, tot, tot2);
                    UpdateStatistics(ti, tot2); // in ms
                }
            }
        }
        /// <summary>
        /// Relies on the caller holding myTaskLock. Example: calls of 100 ms and 300 ms to one page
        /// give total 400, count 2, average 200; a call with a non-empty Exception also increments
        /// ErrorCount.
        /// </summary>
        private void UpdateStatistics(ActionTaskInfo ti, double elapsedmillisecs)
        {
            if (!myRequestStatistics.ContainsKey(ti.Page))
                myRequestStatistics.Add(ti.Page, new RequestStatistics() { Module = ti.Module, ControllerMethod = ti.Page });
            RequestStatistics rs = myRequestStatistics[ti.Page];
            rs.TotalProcessingTimeMillis += elapsedmillisecs;
            rs.TotalNumberOfCalls++;
            if (!String.IsNullOrEmpty(ti.Exception)) rs.ErrorCount++;
            rs.AverageProcessingTimeMillis = rs.TotalProcessingTimeMillis / rs.TotalNumberOfCalls;
        }
        /// <summary>
        /// Clones entries without details under the log's own lock and returns them in reverse of
        /// stored order, at most limit items; limit 0 or less yields an empty list.
        /// </summary>
        public IList<RequestLogEntry> GetLogsReverseOrder(int limit)
        {
            // A lot of cloning --> but little complicated situation
            lock (myRequestLogger.RequestLog)
            {
                return (from item in myRequestLogger.RequestLog select (item.CloneWithoutDetails())).Reverse().Take(limit).ToList();
            }
        }
        public List<RequestStatistics> GetPageStatitics()
        {
            lock (myTaskLock)
            {
                return myRequestStatistics.Values.ToList();
            }
        }

        public int UptimeSeconds
        {
            get
            {
                // Truncated to whole seconds since construction.
                return (int)(DateTimeOffset.Now - myStartTime).TotalSeconds;
            }
        } 
        public bool LogInputOutputData { get; set; }

        public RequestLogEntry GetLog(int id)
        {
            lock (myRequestLogger.RequestLog)
            {
                return myRequestLogger.RequestLog.FirstOrDefault(x => x.ID == id);
            }
        }

        /// <summary>
        /// LoadedModules lists the configured module names, including any that failed to load;
        /// per-module load results are in Modules. Databases stays empty until Initialize has set
        /// myServiceEntry.
        /// </summary>
        public StatusInfo GetStatusInfo()
        {
            StatusInfo si = new StatusInfo()
            {
                ServerVersion = GetVersionStringFromAssembly(Assembly.GetExecutingAssembly()),
                Status = "Running",
                UptimeSeconds = UptimeSeconds,
                ServerStartedAt = myStartTime,
                RequestsServed = RequestsServed,
                RequestAvgTimeMillis = RequestsAvgMillis,
                LoadedModules = String.Join(", ", Modules.ToArray())
            };
            si.Databases = new List<DatabaseInfo>();
            if (myServiceEntry != null)
            {
                List<DatabaseEntry> dblist = myServiceConfigurationManager.GetDatabasesForService(myServiceEntry.ID);
                foreach (DatabaseEntry de in dblist)
                {
                    si.Databases.Add(new DatabaseInfo() { DatabaseName = de.DatabaseName, SAPUsername = de.SAPUsername, SQLUsername = de.SQLUser, Server = de.Server, CompanyName = de.CompanyName });
                }
            }
            // Assigns the internal list itself rather than a copy.
            si.Modules = myModuleInfo;
            return si;
        }

        public List<string> GetAssemblyDirectories()
        {
            // Returns the live list, which is null before Initialize runs.
            return myAssemblyDirs;
        }

        public ActionTaskInfo GetTaskByID(string id)
        {
            ActionTaskInfo ti = null;
            lock (myTaskLock)
            {
                myRunningTasks.TryGetValue(id, out ti);
            }
            return ti;
        }

        public void KillTaskByID(string id)
        {
            ActionTaskInfo ti = GetTaskByID(id);
            if (ti != null)
            {
                KillTask(ti);
            }
        }

        /// <summary>
        /// Interrupts the task's thread, waits up to 2000 ms for it to finish, and aborts it only
        /// if it is still running.
        /// </summary>
        public void KillTask(ActionTaskInfo task)
        {
            // Interrupt task gently... 
            task.GetThread().Interrupt();

            // Wait for max 2 Secs to end
            if (task.GetThread().Join(2000) == false)
            {
                // Abort the task
                task.GetThread().Abort();
            }
        }
        /// <summary>
        /// userPwd is expected as Base64 of the UTF-8 password, e.g. "c2VjcmV0" is compared as
        /// "secret". Without an ADMINPWD parameter, or with both values empty, it returns true.
        /// Invalid Base64 or any decoding failure returns false through the catch.
        /// </summary>
        public bool CheckPassword(String userPwd)
        {
            try
            {
                ParameterEntry pe = myServiceConfigurationManager.ServiceConfig.GlobalParameters.Find(i => i.Name == PARAM_ADMINPWD);
                if (pe == null || (String.IsNullOrEmpty(pe.Value) && String.IsNullOrEmpty(userPwd)))
                {
                    return true;
                }
                if (String.IsNullOrEmpty(userPwd)) return false;
                byte[] bit = Convert.FromBase64String(userPwd);
                string pwd = Encoding.UTF8.GetString(bit);
                if (pe == null || String.IsNullOrEmpty(pe.Value)) return false;
                String adminpwd = pe.Value;
                // Stored values prefixed "*ENC*" are decoded after stripping the prefix; others
                // are compared as plain text.
                if (adminpwd.StartsWith("*ENC*")) adminpwd = BxLibCore.TXStringEncoder.Decode(adminpwd.Remove(0, "*ENC*".Length)); // Decode encrypted if not
                return adminpwd == pwd;
            }
            catch (Exception)
            {
                return false;                
            }
        }

        /// <summary>
        /// Removes the token from every license module container of the company and returns true if
        /// any container held it; an unknown company returns false.
        /// </summary>
        public bool QuitClient(string company, string accessToken)
        {
            bool removed = false;
            Dictionary<String, AccessTokenContainer> actc = null;

            lock (myAccessTokenLock)
            {
                if (myAccessTokens.TryGetValue(company, out actc))
                {
                    foreach (AccessTokenContainer acnt in actc.Values)
                    {
                        if (acnt.connections.Remove(accessToken)) removed = true;
                    }
                }
            }
            return removed;
        }
    }
}

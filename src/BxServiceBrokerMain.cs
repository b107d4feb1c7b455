/*
 * Starts the broker and keeps it running. Run reads the configuration and applies any command-line
 * overrides, then logs the settings. It creates an HTTP self-host server, plus an HTTPS one when
 * SSL is enabled, and initializes the modules through a shared ModuleManager and Unity container.
 * Each server configuration then gets the module assemblies, authentication, tracing and a
 * time-limited action invoker before the servers open. After opening, it starts the process
 * monitor thread and the optional UDP discovery responder. Two AppDomain handlers log assembly
 * loads and resolve missing references from the module directories; Stop closes whatever was
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;
using Microsoft.Practices.Unity;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.Web.Http.Dispatcher;
using System.Web.Http.Tracing;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Net.Http;

using Newtonsoft.Json;

using BxServiceLib.Base;
using BxServiceLib.Configuration;
using BxServiceBrokerWebAPIBase;
using BxLibCore;

using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;

using BxServiceBroker.Admin.Data;

using BxServiceBrokerTest;


namespace BxServiceBroker
{
public class BxServiceBrokerMain
{
    /// <summary>
    /// Per-instance NLog logger for this class; the assembly event handlers still check it for null
    /// before use.
    /// </summary>
    private Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set by the caller before Run. In service mode Run returns once listening, rethrows start
    /// errors and shows no UI. In console mode it runs a self-test, blocks forever and waits for
    /// Enter on error.
    /// </summary>
    public bool        IsService = false;

    protected HttpSelfHostServer myServer = null;
    protected HttpSelfHostServer myServerSSL = null;

    /// <summary>
    /// Filled from the ModuleManager after Initialize and read by CurrentDomain_AssemblyResolve.
    /// The resolve handler is attached only after this is set.
    /// </summary>
    protected List<string> myAssemblyDirectories;
    protected ControllerProcessMonitor myProcessMonitor;

    protected DiscoveryServer myDiscoveryServer;


    public const string CERTIFICATE_HASH = "eb6b794050daa97e09fa56f9f6c4b24bc57cefa8";

    protected const string DIAGLOGDIR = @"BX\BX Service Broker\Logs";


    /// <summary>
    /// Command-line overrides passed to Run. The default instance changes nothing, because
    /// ForcePort is applied only when above zero and ModulesToLoad only when not null.
    /// </summary>
    public class RunParameters
    {
        public bool OnlyLoadSpecified;
        public string ModulesToLoad;
        public int ForcePort;

        public RunParameters()
        {
            OnlyLoadSpecified = false;
            ForcePort = 0;
        }
    }


    public BxServiceBrokerMain()
    {
    }

    /// <summary>
    /// Both servers share this routing and size setup. For example, "api/orders/5" maps to
    /// controller "orders" with id 5, and "api/orders" matches too because id is optional.
    /// </summary>
    protected HttpSelfHostConfiguration CreateSelfHostConfig (Uri address)
    {
        var result = new CustomHttpSelfHostConfiguration(address);
        // Both limits are int.MaxValue, so large request and response bodies are not cut off by
        // the binding.
        result.MaxBufferSize = int.MaxValue;
        result.MaxReceivedMessageSize = int.MaxValue;

        result.Routes.MapHttpRoute(
            "DefaultApi",
            "api/{controller}/{id}",
            new { id = RouteParameter.Optional });

        return result;
    }

    /// <summary>
    /// Runs with default parameters, meaning no module list or port override.
    /// </summary>
    public void Run ()
    {
        Run(new RunParameters());
    }

    /// <summary>
    /// The order matters here. Configuration must be registered before BrokerConfiguration.Me is
    /// read, and overrides must be applied before the settings are logged and passed to the
    /// modules. Handlers must be added to each configuration before its server opens.
    /// </summary>
    public void Run (RunParameters runParams)
    {
        try
        {
            AssemblyRedirectForCrystalLoad.SetupResolver();

            // NLog now throws its own logging failures instead of swallowing them, so a broken log
            // setup ends in the catch block below.
            LogManager.ThrowExceptions = true;

            Logger.Info("Starting BxServiceBroker");

            if (IsService)
                Logger.Info("Service mode");

            // Logs where each file target writes, so the log files can be found from the log
            // itself.
            foreach (NLog.Targets.Target oTarget in Logger.Factory.Configuration.AllTargets)
            {
                if (oTarget is FileTarget)
                {
                    Logger.Info(" Log: {0} -> {1}", oTarget.Name, ((FileTarget)oTarget).FileName);
                }
            }

            string  sDiagLogDir = BxServiceLib.Base.Util.GetCommonApplicationDataPath(DIAGLOGDIR, true);
            // Publishes the diagnostic log directory as a process environment variable. Modules
            // loaded into this process can read it, and child processes inherit it.
            Environment.SetEnvironmentVariable("BXSBDIAGLOG", sDiagLogDir);

            // Must come before any access to BrokerConfiguration.Me below.
            BrokerConfiguration.RegisterConfigurationDefinition();

            if (BrokerConfiguration.Me.DebugWritelineLogging)
            {
                // Routes Debug.WriteLine output into NLog at Debug level.
                Debug.Listeners.Add( new NLogTraceListener{ Name = "DebugWriteline", DefaultLogLevel = LogLevel.Debug });
            }

            BxCoreUtility.UseDebugWriteLine = BrokerConfiguration.Me.DebugWritelineLogging;

            if (runParams.ModulesToLoad != null)
            {
                Logger.Info("CommandLine override of modules: " + runParams.ModulesToLoad);
                // Applied before LogConfigurations and modMan.Initialize, so both see the
                // overridden module list.
                BrokerConfiguration.Me.OverrideModules(runParams.ModulesToLoad);
            }

            if (runParams.ForcePort > 0)
            {
                Logger.Info("CommandLine Port number override: " + runParams.ForcePort);
                // Stored in the configuration and also passed directly to modMan.Initialize below.
                BrokerConfiguration.Me.SetForcePort(runParams.ForcePort);
            }

            bool    fIsSSLEnabled = BrokerConfiguration.Me.SSLEnable;

            LogConfigurations ();

            var config = CreateSelfHostConfig(BrokerConfiguration.Me.BaseAddress);

            HttpSelfHostConfiguration configSSL = null;

            // The server keeps a reference to config. The handlers and services added to config
            // further down take effect because they are added before OpenAsync.
            myServer = new HttpSelfHostServer(config);

            if (fIsSSLEnabled)
            {
                configSSL =  CreateSelfHostConfig(BrokerConfiguration.Me.BaseAddressSSL);

                myServerSSL = new HttpSelfHostServer (configSSL);
            }

            // MessageHandlers

            ModuleManager modMan = new ModuleManager();

            modMan.LogInputOutputData = BrokerConfiguration.Me.LogCommunicationDataDetails;

            // One container is shared by module initialization, both servers' dependency
            // resolvers, the authentication handlers and BrokerReady.
            var unity = new Microsoft.Practices.Unity.UnityContainer();

            unity.RegisterInstance(new RequestLogger());

            unity.RegisterInstance<IModuleManager>(modMan);

            Console.WriteLine("Initialize");
            modMan.Initialize (unity, BrokerConfiguration.Me.ServiceConfiguration, BrokerConfiguration.Me.ServiceEntry, runParams.ForcePort );

            // Read here, after Initialize has loaded the modules, and before the resolve handler
            // that uses the list is attached.
            myAssemblyDirectories = modMan.GetAssemblyDirectories();

            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // A single module whose RunStatus is anything other than "OK" stops startup before any
            // port is opened.
            if (BrokerConfiguration.Me.ExitIfAnyModuleLoadingFails)
            {
                foreach (var modinfo in modMan.GetStatusInfo().Modules)
                {
                    if (modinfo.RunStatus != "OK")
                    {
                        // module initalization not sucessfull, exit broker

                        string  message = modinfo.ModuleName + " init fail: " + modinfo.RunStatus + "\nService stops.";
                        Logger.Error(message);

                        Console.WriteLine(message);

                        // Also written to the Windows event log under the "BxServiceBroker"
                        // source, so a failed service start is visible without the log files.
                        EventLog.WriteEntry ("BxServiceBroker", message, EventLogEntryType.Error);


                        // Throwing makes the service start itself fail. In console mode the return
                        // still passes through the finally block, which calls Stop.
                        if (IsService)
                            throw new Exception(message);

                        return;  // exit run without listening
                    }

                }
            }

            Console.WriteLine("SetServices");
            // Only the HTTP configuration's service container is handed to the module manager.
            modMan.SetServices(config.Services);

                    // Http

            InitializeConfigServicesHandlers(config, modMan, unity);

            // Https

            if (fIsSSLEnabled)
                InitializeConfigServicesHandlers(configSSL, modMan, unity);

            // An answer on the base address means another process, possibly the service, already
            // listens there. A service logs this and goes on; the console run shows a message box
            // and stops.
            if (CheckIfPortIsOccupied (BrokerConfiguration.Me.BaseAddress))
            {
                Logger.Error("Port is occupied, cannot start " + BrokerConfiguration.Me.BaseAddress + "  maybe already running, as a service?");

                if (!IsService)
                {
                    MessageBox.Show("BxServiceManager port is occupied, maybe already running, as a service?");
                    return;
                }
            }

            Logger.Info("Starting listen...");

            Console.WriteLine("server.OpenAsync().Wait()");

            // Blocks until the listener is open. A failure such as a missing URL reservation
            // surfaces here and goes to the catch block.
            myServer.OpenAsync().Wait();

            if (fIsSSLEnabled)
                myServerSSL.OpenAsync().Wait();

            // Under Mono each pending receive of the self-host blocks a pool thread, up to
            // MaxConcurrentRequests per server, as many as the pool's default maximum; the pool
            // gets that many more threads at hand for the requests themselves.
            int reserve = 2 * config.MaxConcurrentRequests, workers, ports;
            ThreadPool.GetMaxThreads(out workers, out ports);
            ThreadPool.SetMaxThreads(workers + reserve, ports + reserve);
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(workers + reserve, ports);

			// The monitor loop runs on its own thread. Threads created this way are foreground by
			// default.
			myProcessMonitor = new ControllerProcessMonitor(modMan);

            Console.WriteLine("before Thread start");
            var monitorThread = new Thread(new ThreadStart(myProcessMonitor.Run));
            monitorThread.Start();

            Console.WriteLine("Listening on " + BrokerConfiguration.Me.BaseAddress);

            Logger.Info("Listening on " + BrokerConfiguration.Me.BaseAddress);

            if (fIsSSLEnabled)
            {
                Console.WriteLine("Listening on " + BrokerConfiguration.Me.BaseAddressSSL);
                Logger.Info("Listening on " + BrokerConfiguration.Me.BaseAddressSSL);
            }

            // Computed once at startup. The authentication handler shows these addresses on its
            // welcome page.
            BasicAuthenticationMessageHandler.ServerAddressesForWelcomePage 
                = DiscoveryServer.GetLocalAddressesAndNames(BrokerConfiguration.Me.BaseAddress.Port, fIsSSLEnabled);

            myDiscoveryServer = null;

            // A discovery failure only logs a warning, so the REST service keeps running without
            // it.
            try
            {
                if (BrokerConfiguration.Me.DiscoveryService)
                {
                    // The discovery reply always advertises plain http URLs on the HTTP port.
                    myDiscoveryServer = new DiscoveryServer(Environment.MachineName, BrokerConfiguration.Me.BaseAddress.Port, false);

                    Logger.Info("Started discovery service");
                }
            }
            catch (Exception x)
            {
                Logger.Warn("Cannot start discovery " + x);
            }


            // Called only after both servers are listening, so modules can rely on the broker
            // being reachable.
            modMan.BrokerReady (unity);

            // In console mode the self-test runs against the live base address; its errors are
            // printed but never stop the broker.
            if (!IsService)
            {
                try
                {
                    new BrokerTest().Test(BrokerConfiguration.Me.BaseAddress);
                }
                catch (Exception x)
                {
                    Console.WriteLine("Test Error: " + x.ToString());
                }


                // block endless without service
                while (true)
                {
                    // Never exits, so in console mode Stop in the finally block runs only after an
                    // exception.
                    Thread.Sleep(60 * 1000);
                }
            }

        }
        catch (Exception ex)
        {
            // A service rethrows so the host sees the start failure. The console keeps the window
            // open until Enter is pressed.
            if (IsService)
            {
                if (Logger != null)
                    Logger.Error("Cannot start: " + ex.ToString());

                throw ex;

            }
            else
            {
                Logger.Error("Could not start server: {0}", ex.ToString());
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("Could not start server: {0}", ex.ToString());
                Console.WriteLine("Hit ENTER to exit...");

                Console.ReadLine();
            }
        }
        finally
        {
            // Only the console run closes the servers here. In service mode Run returns with the
            // servers open, and the host must call Stop.
            if (!IsService)
                Stop();
        }

        Logger.Info("Run() done"); 

    }

    /// <summary>
    /// Writes the effective settings, after command-line overrides, followed by the service entry
    /// and database list.
    /// </summary>
    private void LogConfigurations ()
    {
        Logger.Info(string.Empty);

        Logger.Info("BaseAddress: " + BrokerConfiguration.Me.BaseAddress);
        Logger.Info("BaseAddressSSL: " + BrokerConfiguration.Me.BaseAddressSSL);
        Logger.Info("DebugWritelineLogging: " + BrokerConfiguration.Me.DebugWritelineLogging.ToString());
        Logger.Info("DiscoveryService: " + BrokerConfiguration.Me.DiscoveryService.ToString());
        Logger.Info("ExitIfAnyModuleLoadingFails: " + BrokerConfiguration.Me.ExitIfAnyModuleLoadingFails.ToString());
        Logger.Info("KillTimeSeconds: " + BrokerConfiguration.Me.KillTimeSeconds);
        Logger.Info("KillLongTimeSeconds: " + BrokerConfiguration.Me.KillLongTimeSeconds);
        Logger.Info("LogCommunicationDataDetails: " + BrokerConfiguration.Me.LogCommunicationDataDetails.ToString());
        Logger.Info("ConcurrentTasks: " + BrokerConfiguration.Me.ConcurrentTasks);
        Logger.Info("ModuleList: " + string.Join(", ", BrokerConfiguration.Me.ModuleList));
        Logger.Info("SSLEnable: " + BrokerConfiguration.Me.SSLEnable.ToString());

        Logger.Info(string.Empty);

        LogServiceEntry();

        Logger.Info(string.Empty);

        LogServiceConfigurationDatabases();
    }

    private void LogServiceConfigurationDatabases ()
    {
        Logger.Info("ServiceConfiguration Databases");

        foreach (DatabaseEntry dbe in BrokerConfiguration.Me.ServiceConfiguration.DatabaseConfig.Databases)
        {
            // The placeholders pick arguments out of order: company, database name in parentheses,
            // language, server:port, SQL version, then the two user names.
            Logger.Info(string.Format("    {0} ({2}) L:{3} S:{1}:{4} {7} SAPUser:{5} SQLUser:{6}",
                dbe.CompanyName, dbe.Server, dbe.DatabaseName, dbe.Language, dbe.Port, dbe.SAPUsername, dbe.SQLUser,
                dbe.SQLVersion));
        }
    }

    /// <summary>
    /// Logs the service entry's databases and its parameters as Name=Value pairs.
    /// </summary>
    private void LogServiceEntry ()
    {
        Logger.Info("\tDatabases: " + string.Join(", ",  BrokerConfiguration.Me.ServiceEntry.Databases));

        int count = 0;
        // count is captured by the lambda and counts pairs. Every fourth pair is followed by a
        // newline, the others by "; ". For five pairs a..e this gives "a=1; b=2; c=3; d=4" +
        // newline + "e=5; ".
        string  parametersEntries = BrokerConfiguration.Me.ServiceEntry.Parameters.Aggregate(string.Empty,
            (sRes, p) => {
                sRes += p.Name + "=" + p.Value;

                count++;
                if ((count % 4) == 0)
                    sRes += Environment.NewLine;
                else
                    sRes += "; ";

                return sRes;
            });

        Logger.Info("\tParameters: " + Environment.NewLine + parametersEntries);
    }

    /// <summary>
    /// Called once per configuration (HTTP, then HTTPS if enabled). Each call creates its own
    /// resolver, handlers and invoker, but all of them share modMan and unity.
    /// </summary>
    private static void InitializeConfigServicesHandlers (HttpSelfHostConfiguration config, 
        ModuleManager modMan, 
        UnityContainer unity)
    {
        // Without this replacement, controllers in module assemblies loaded from other directories
        // would not be found.
        var customResolver = new CustomAssembliesResolver(modMan.Assemblies);

        // Replace default assemblies resolver with our own.
        config.Services.Replace(typeof(IAssembliesResolver), customResolver);
        config.DependencyResolver = new IoCContainer (unity);  

        config.Formatters.Add(new HTMLFormatter());
        config.MessageHandlers.Add(new BasicAuthenticationMessageHandler(unity));

        config.Services.Replace(typeof(ITraceWriter), new SimpleTracer());
        // The invoker receives the kill timeouts and the concurrency limit. Together with
        // ControllerProcessMonitor it bounds how long and how many actions run.
        config.Services.Replace(typeof(IHttpActionInvoker), 
            new MyApiControllerActionInvoker(modMan, 
                BrokerConfiguration.Me.KillTimeSeconds, 
                BrokerConfiguration.Me.KillLongTimeSeconds, 
                BrokerConfiguration.Me.ConcurrentTasks));

		 config.Services.Replace(typeof(IDocumentationProvider), new AttributedDocumentationProvider());
    }

    // returns true if port is occupied, false if not (or if localhost does not exist under familiar IP addresses)
    public bool CheckIfPortIsOccupied (Uri uri)
    {
        // Returns true only if the GET finishes without an exception. Any exception, such as a
        // refused connection, counts as a free port.
        try
        {
            RESTLib.HttpGet(uri.AbsoluteUri, false , null, null);

            return true;
        }
        catch
        {
            return false;
        }
    }

    private string GetAssemblyShortName(Assembly assembly)
    {
        return assembly.FullName.Substring(0, assembly.FullName.IndexOf(",", assembly.FullName.IndexOf(",") + 1));
    }

    /// <summary>
    /// Logs every assembly loaded after module initialization, which helps trace which copy of a
    /// shared library was picked up.
    /// </summary>
    void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        string  msg = "Assembly loaded: " + GetAssemblyShortName(args.LoadedAssembly);

        if (Logger != null)
            Logger.Info(msg);
        else
            Console.WriteLine("   - " +  msg);
    }

    /// <summary>
    /// Each part is checked for null, so Stop is harmless when Run failed before creating the
    /// servers or discovery.
    /// </summary>
    public void Stop ()
    {
        if (myServer != null)
        {
            myServer.CloseAsync().Wait();
        }

        if (myServerSSL != null)
        {
            myServerSSL.CloseAsync().Wait();
        }

        if (myDiscoveryServer != null)
            myDiscoveryServer.Close();

        if (myProcessMonitor != null)
            myProcessMonitor.RequestStop();

        // A new delegate to the same method on the same instance compares equal to the one
        // attached earlier, so -= removes that subscription.
        AppDomain.CurrentDomain.AssemblyLoad -= new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
        AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
    }

    // try to load dll, suppose config has been placed in same directory as service
    private Assembly CurrentDomain_AssemblyResolve (object sender, ResolveEventArgs args)
    {
        // Without a requesting assembly (named in the log line below) the default load failure
        // stands.
        if (args.RequestingAssembly == null)
            return null;

        var reqVersion = new AssemblyName(args.Name).Version; 

        AssemblyName[] arrReferencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

        string  assemblyFilePath = "";

        // Only names that match, by simple name, an assembly this executable references are
        // searched for in the module directories; any other name falls through with an empty path.
        foreach (AssemblyName referencedAssemblyName in arrReferencedAssemblies)
        {
            if (referencedAssemblyName.FullName.Substring(0, referencedAssemblyName.FullName.IndexOf(","))
                == args.Name.Substring(0, args.Name.IndexOf(",")))
            {
                foreach (var assDir in myAssemblyDirectories)
                {
                    // Directory and file name are joined as paths; the directories carry no
                    // trailing separator.
                    assemblyFilePath = Path.Combine(assDir, args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll");
                    if (File.Exists(assemblyFilePath))
                    {
                        var foundVersion = AssemblyName.GetAssemblyName(assemblyFilePath).Version;
                        // The file's version is compared with the version asked for in args.Name
                        // (reqVersion).
                        if (foundVersion.CompareTo (reqVersion) == 0)
                        {
                            break;
                        }
                    }

                    assemblyFilePath = Path.Combine(assDir, args.Name.Substring(0, args.Name.IndexOf(",")) + ".exe");
                    if (File.Exists(assemblyFilePath))
                    {
                        var foundVersion = AssemblyName.GetAssemblyName(assemblyFilePath).Version;
                        if (foundVersion.CompareTo (reqVersion) == 0)
                        {
                            break;
                        }

                        break;
                    }

                }

                break;
            }
        }

        string  msg = string.Format("Try to load assembly {0} from {1}", GetAssemblyShortName(args.RequestingAssembly), assemblyFilePath);

        if (Logger != null)
            Logger.Info(msg);
        else
            Console.WriteLine("   - " + msg );

        // When no candidate file exists, returning null lets the runtime report its normal load
        // failure.
        if (!File.Exists(assemblyFilePath))
            return null;

        return Assembly.LoadFrom(assemblyFilePath);
    }

}
}

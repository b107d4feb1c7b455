/*
 * Runs every Web API action through MyApiControllerActionInvoker. For each request it fills an
 * ActionTaskInfo from request properties and headers, reports the task to ModuleManager, and
 * checks licensing. Writing actions can be limited per database to a number of concurrent runs,
 * with later callers waiting in first-in first-out order. A failed action is turned into a 500
 * response carrying escaped exception headers. The same file holds RequestLogger for access and
 * error logs plus a bounded in-memory list, shared HTTP header names, a locking list wrapper, the
 * command-line and Windows-service entry points, and a Web API trace writer that forwards non-Info
 * records to NLog and the console.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Reflection;
using System.Net.Http.Formatting;
using BxServiceBroker.Admin.Data;
using BxServiceCommon;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Practices.Unity;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using Ionic.Zip;
using System.Web.Http.SelfHost;
using System.Web.Http.Tracing;
using NLog;

namespace BxServiceBroker
{
    /// <summary>
    /// Replaces Web API's default action invoker, so every controller action passes through
    /// licensing, throttling and error handling before and after it runs.
    /// </summary>
    public class MyApiControllerActionInvoker : System.Web.Http.Controllers.ApiControllerActionInvoker
    {
        protected ModuleManager myModuleManager;
        /// <summary>
        /// Default maximum run time in seconds stored in each task's TaskMaxDuration.
        /// myKillLongTimeSeconds is used for long actions whose attribute gives no duration.
        /// </summary>
        protected int myKillTimeSeconds;
        protected int myKillLongTimeSeconds;
        /// <summary>
        /// Maximum number of concurrently running writing actions per database. Zero or less
        /// switches throttling off entirely.
        /// </summary>
        protected int myConcurrentTasks;

        public MyApiControllerActionInvoker(ModuleManager modMan, int killTimeSeconds, int killLongTimeSeconds, int concurrentTasks)
        {
            this.myModuleManager = modMan;
            this.myKillTimeSeconds = killTimeSeconds;
            this.myKillLongTimeSeconds = killLongTimeSeconds;
            this.myConcurrentTasks = concurrentTasks;
        }

        // NO LICENSING SUPPORT, TEST METHOD ONLY TO SEE THE LICENSING MECHANISM IS AVAILABLE IN BX SERVICE BROKER
        private bool TestCheckLicenseDelegate(ActionTaskInfo ti)
        {
            return true;
        }

        /// <summary>
        /// The check is keyed by ti.Module, the controller assembly's full name, through
        /// ModuleManager.CheckLicense. When it refuses and reports -999, the message says the user
        /// is not licensed. Any other reported value is named as the concurrent-connection limit.
        /// An exception from the check also yields false, with its message passed back.
        /// </summary>
        public bool CheckAuthenticationAndLicensing(Assembly assmodule, ActionTaskInfo ti, out string message)
        {
            string assname = ti.Module;

            try
            {
                {
                    int maxconnections;
                    if (!this.myModuleManager.CheckLicense(assname, ti, out maxconnections))
                    {
                        if (maxconnections == -999)
                        {
                            message = string.Format("User is not licensed : user={0} terminal={1}/{2}/{3} company={4}", ti.Username, ti.ClientAddress, ti.ClientDeviceID, ti.ClientDeviceName, ti.Company);
                        }
                        else
                        {
                            message = string.Format("User/terminal is over the maximum {0} concurrent connections: user={1} terminal={2}/{3}/{4} company={5}", maxconnections,ti.Username, ti.ClientAddress, ti.ClientDeviceID, ti.ClientDeviceName, ti.Company);
                        }
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                message = "License/access check: " + e.Message;
                return false;
            }

            message = null;
            return true;

        }
        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Ends the whole process with exit code 502 when the innermost exception message contains
        /// the marker "[RESTARTSERVER]". The request that raised it gets no response.
        /// </summary>
        public void CheckExitRestartCondition(Exception e)
        {
            string msg = e.GetBaseException()?.Message;
            if (msg != null && msg.Contains("[RESTARTSERVER]"))
            {
                Logger.Error("Server Exit requested by exception " + e.GetBaseException().ToString());
                System.Environment.Exit(502);
            }
        }
        /// <summary>
        /// Returns an already-completed task in most paths. A refused license gives 401 and a
        /// failed action gives 500. Otherwise the task from the base invoker is returned.
        /// TaskStarted and TaskEnded are called around every request that gets past building the
        /// task info, including the licensing refusal, because its return passes through the
        /// finally block.
        /// </summary>
        public override Task<HttpResponseMessage> InvokeActionAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            ActionTaskInfo ti = null;
            Task<HttpResponseMessage> runningTask = null;
            ModuleManager.PoolEntry pe = null;

            try
            {
                string language = GetLanguageFromRequest(actionContext.ControllerContext.Request);
                string controllerMethod = actionContext.ControllerContext.ControllerDescriptor.ControllerName + "." + actionContext.ActionDescriptor.ActionName;
                bool useConcurrence = false;
                bool isReadOnly = false;
                bool isPost = false;
                bool isPut = false;
                bool isReadWrite = false;
                bool isLong = false;
                int duration = 0;
                
                // The attribute scan runs only while throttling is on. With it off, useConcurrence
                // and isLong stay false, so TaskMaxDuration is always myKillTimeSeconds.
                if (this.myConcurrentTasks > 0)
                {
                    // Finds the overload that Web API picked by matching name, parameter count,
                    // and each parameter's name and type in order.
                    foreach (MethodInfo mi in actionContext.ControllerContext.ControllerDescriptor.ControllerType.GetMethods())
                    {
                        if (mi.Name == actionContext.ActionDescriptor.ActionName)
                        {
                            ParameterInfo[] paraminfo = mi.GetParameters();
                            Collection<HttpParameterDescriptor> param = actionContext.ActionDescriptor.GetParameters();
                            if (paraminfo.Length == param.Count)
                            {
                                bool isthis = true;
                                for (int i = 0; i < paraminfo.Length; i++)
                                {
                                    if (paraminfo[i].Name != param[i].ParameterName || paraminfo[i].ParameterType != param[i].ParameterType)
                                    {
                                        isthis = false;
                                        break;
                                    }
                                }
                                if(isthis)
                                {
                                    // Attributes are matched by exact type, so a class derived
                                    // from one of these attributes sets no flag.
                                    var attrs = mi.GetCustomAttributes(false);
                                    foreach (var attr in attrs)
                                    {
                                        if (attr.GetType() == typeof(System.Web.Http.HttpPostAttribute))
                                        {
                                            isPost = true;
                                        }
                                        else if (attr.GetType() == typeof(System.Web.Http.HttpPutAttribute))
                                        {
                                            isPut = true;
                                        }
                                        else if (attr.GetType() == typeof(BxServiceCommon.BXReadOnlyActionAttribute))
                                        {
                                            isReadOnly = true;
                                        }
                                        else if (attr.GetType() == typeof(BxServiceCommon.BXReadWriteActionAttribute))
                                        {
                                            isReadWrite = true;
                                        }
                                        else if (attr.GetType() == typeof(BxServiceCommon.BXLongActionAttribute))
                                        {
                                            isLong = true;
                                            duration = ((BXLongActionAttribute)attr).Duration;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // POST without BXReadOnlyAction is throttled, while POST with it is not. GET
                    // with BXReadWriteAction is throttled, and a plain GET is not.
                    useConcurrence = (((isPost || isPut) && !isReadOnly) || isReadWrite);
                }

                // TaskMaxDuration example: a long action with Duration 120 gets 120, one with
                // Duration 0 gets myKillLongTimeSeconds, and any other action gets
                // myKillTimeSeconds. The managed thread ID serves as the task ID in the pool's
                // queue and running set.
                ti = new ActionTaskInfo()
                {
                    ID = Thread.CurrentThread.ManagedThreadId.ToString(),
                    TaskName = controllerMethod,
                    Company = GetCompanyFromRequest(actionContext.ControllerContext.Request),
                    Username = GetUserFromRequest(actionContext.ControllerContext.Request),
                    AccessToken = GetAccessTokenFromRequest(actionContext.ControllerContext.Request),
                    ClientAddress = GetClientIpAddress(actionContext.ControllerContext.Request),
                    ClientDeviceID = GetClientDeviceID(actionContext.ControllerContext.Request),
                    ClientDeviceName = GetClientDeviceName(actionContext.ControllerContext.Request),
                    ClientProcessID = GetClientProcessID(actionContext.ControllerContext.Request),
                    ClientProcessUser = GetClientProcessUser(actionContext.ControllerContext.Request),
                    Create = DateTimeOffset.Now,
                    RequestUri = actionContext.Request.RequestUri.PathAndQuery,
                    Page = controllerMethod,
                    Module = actionContext.ControllerContext.ControllerDescriptor.ControllerType.Assembly.FullName,
                    Language = language,
                    TaskState = TaskState.Undefined,
                    TaskMaxDuration = isLong ? (duration != 0 ? duration : this.myKillLongTimeSeconds) : this.myKillTimeSeconds
                };
                ti.SetThread(Thread.CurrentThread);

                if (!String.IsNullOrEmpty(language))
                {
                    // A language the runtime does not know (such as "*") leaves the thread's culture as it is
                    try { System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(language); }
                    catch (CultureNotFoundException) { }
                }

                ////////////////////// log input                
                if (this.myModuleManager.LogInputOutputData)
                    ti.InputData = actionContext.Request.Content.ReadAsStringAsync().Result;
                
                this.myModuleManager.TaskStarted(ti);
                
                ///////////////////////// licensing
                {
                    string licensingError = null;
                    if (!CheckAuthenticationAndLicensing(actionContext.ControllerContext.ControllerDescriptor.ControllerType.Assembly, ti, out licensingError))
                    {
                        // The refusal is built as a task and run synchronously, so the caller
                        // receives a task that has already completed.
                        var response = new Task<HttpResponseMessage>(() =>
                        {
                            HttpResponseMessage m = new HttpResponseMessage(HttpStatusCode.Unauthorized)
                            {
                                Content = new StringContent(licensingError),
                                ReasonPhrase = licensingError
                            };
                            // Header values are percent-escaped with Uri.EscapeDataString, so
                            // characters such as line breaks in the message cannot break the
                            // header.
                            m.Headers.Add("ExceptionMessage", Uri.EscapeDataString(licensingError));

                            return m;
                        });
                        response.RunSynchronously();
                        return response;
                    }
                }
                                
                try
                {
                    if(useConcurrence)
                    {
                        ti.TaskState = TaskState.InWaitingForRunning;
                        // The request's BX_DATABASE property selects which pool entry limits this
                        // call.
                        string dbname = (actionContext.Request.Properties["BX_DATABASE"]).ToString();
                        if (String.IsNullOrEmpty(dbname))
                        {
                            ti.Exception = "RequestContext: DATABASE not specified";
                            throw new Exception("RequestContext: DATABASE not specified");
                        }
                        ModuleManager.PoolEntry entry;
                        if (!myModuleManager.Pools.TryGetValue(dbname, out entry))
                        {
                            ti.Exception = "Pool entry not found";
                            throw new Exception("Pool entry not found");
                        }
                        pe = entry;
                        // entryLock guards runningTasks and queuedTasks. With a limit of 2 and two
                        // tasks running, a third caller's ID is queued here.
                        lock (entry.entryLock)
                        {
                            if (entry.runningTasks.Count < myConcurrentTasks)
                            {
                                entry.runningTasks.Add(ti.ID, ti.ID);    
                                ti.TaskState = TaskState.Running;
                            }
                            else
                            {
                                entry.queuedTasks.Enqueue(ti.ID);
                            }
                        }

                        // A queued task starts only when a slot is free and its ID is at the head
                        // of the queue, which keeps arrivals in order. Otherwise it blocks on
                        // waitLock until a finishing task pulses all waiters, then checks again.
                        while (ti.TaskState != TaskState.Running)
                        {
                            lock (entry.entryLock)
                            {
                                if (entry.runningTasks.Count < myConcurrentTasks)
                                {
                                    if(entry.queuedTasks.Peek() == ti.ID)
                                    {
                                        entry.queuedTasks.Dequeue();
                                        entry.runningTasks.Add(ti.ID, ti.ID);
                                        ti.TaskState = TaskState.Running;
                                    }
                                }
                            }
                            if (ti.TaskState != TaskState.Running)
                            {
                                lock(entry.waitLock)
                                {
                                    Monitor.Wait(entry.waitLock);
                                }
                            }
                        }

                        ////////////////////////// do the method
                        ti.Start = DateTimeOffset.Now;
                        runningTask = base.InvokeActionAsync(actionContext, cancellationToken);

                    }
                    else
                    {
                        ti.Start = DateTimeOffset.Now;
                        ti.TaskState = TaskState.NonConcurrence;
                        runningTask = base.InvokeActionAsync(actionContext, cancellationToken);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    Logger.Warn("Thread interrupted (by process kill), request: {0}", ti.RequestUri);
                    ti.Exception = "Thread interrupted (by process kill)";
                    // Interrupted while queued, before the action ran: answered as a failed action
                    runningTask = Task.FromException<HttpResponseMessage>(e);
                }
                catch (ThreadAbortException)
                {
                    Logger.Warn("Thread aborted (by process kill), request: {0}", ti.RequestUri);
                    ti.Exception = "Thread aborted (by process kill)";
                    // ResetAbort stops the abort from being raised again at the end of this
                    // handler, so the request fails with an ordinary exception and the finally
                    // block still runs.
                    Thread.ResetAbort();
                    throw new Exception("Thread aborted by process kill");
                }


                // Output is read only from a task that is not faulted, because Result on a faulted
                // task throws an AggregateException.
                if (this.myModuleManager.LogInputOutputData  && runningTask.Status != TaskStatus.Faulted)
                    ti.OutputData = runningTask != null && runningTask.Result != null && runningTask.Result.Content != null ? runningTask.Result.Content.ReadAsStringAsync().Result : "";

                if (runningTask.Exception != null && runningTask.Exception.GetBaseException() != null)
                {
                    Exception baseException = runningTask.Exception.GetBaseException();
                    ti.Exception = baseException.ToString();
                }
            }
            finally
            {
                // A task holding a slot gives it back, then wakes every waiter, because only the
                // one now at the head of the queue may take the slot. Non-throttled tasks are
                // NonConcurrence and touch no pool.
                if (ti.TaskState == TaskState.Running)
                {
                    lock (pe.entryLock)
                    {
                        pe.runningTasks.Remove(ti.ID);
                    }
                    lock (pe.waitLock)
                    {
                        Monitor.PulseAll(pe.waitLock);
                    }
                }
                else if (pe != null && ti.TaskState == TaskState.InWaitingForRunning)
                {
                    // Killed while queued: its ID leaves the queue, or the ones behind it would never start
                    lock (pe.entryLock)
                    {
                        // The queue has no removal by value, so it is rebuilt without this ID,
                        // keeping the others in their original order.
                        var others = pe.queuedTasks.Where(id => id != ti.ID).ToList();
                        pe.queuedTasks.Clear();
                        others.ForEach(pe.queuedTasks.Enqueue);
                    }
                }
                // Pairs with TaskStarted above, so ModuleManager sees the end of every task it saw
                // start.
                myModuleManager.TaskEnded(ti);
                try
                {
                    // Any failure while reading Result or adding the header is ignored, so timing
                    // never changes the response.
                    if (runningTask != null && runningTask.Status != TaskStatus.Faulted && runningTask.Result != null)
                        runningTask.Result.Headers.Add("X-ProcessingTime", ti.ElapsedMilliseconds.ToString());
                }
                catch(Exception)
                {
                }
            }

            // The response carries the innermost exception's message as body and escaped
            // ExceptionMessage and StackTrace headers. The restart check runs after the response
            // is built, so a marked exception ends the process.
            if (runningTask.Exception != null && runningTask.Exception.GetBaseException() != null)
            {
                Exception baseException = runningTask.Exception.GetBaseException();
                Logger.Error(baseException.ToString());
                Task<HttpResponseMessage> response = new Task<HttpResponseMessage>(() =>
                {
                    HttpResponseMessage baseExceptionResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(baseException.Message),
                        ReasonPhrase = "Error"
                    };
                    baseExceptionResponse.Headers.Add("ExceptionMessage", Uri.EscapeDataString(baseException.Message));
                    baseExceptionResponse.Headers.Add("StackTrace", Uri.EscapeDataString(baseException.StackTrace));

                    return baseExceptionResponse;
                });
                response.RunSynchronously();
                CheckExitRestartCondition(runningTask.Exception);
                return response;
            }
            
            return runningTask;
        }

        /// <summary>
        /// Uses the HttpContext properties when hosted in ASP.NET and the WCF remote endpoint
        /// property under self-hosting. It returns null when neither is present.
        /// </summary>
        public static string GetClientIpAddress(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            else if (request.Properties.ContainsKey(System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name))
            {
                System.ServiceModel.Channels.RemoteEndpointMessageProperty prop;
                prop = (System.ServiceModel.Channels.RemoteEndpointMessageProperty)request.Properties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name];
                return prop.Address;
            }
            else
            {
                return null;
            }
        }

        public static string GetClientDeviceName(HttpRequestMessage request)
        {
            // A missing header gives a default KeyValuePair whose Key is null, which is returned
            // as null. Only the first value of a repeated header is used. GetClientDeviceID,
            // GetClientProcessID and GetClientProcessUser below work the same way with their own
            // header names.
            var deviceName = request.Headers.FirstOrDefault(x => x.Key == "X-Device-Name");
            if (deviceName.Key == null || deviceName.Value == null)
                return null;
            return deviceName.Value.FirstOrDefault();
        }

        public static string GetClientDeviceID(HttpRequestMessage request)
        {
            var deviceID = request.Headers.FirstOrDefault(x => x.Key == "X-Device-ID");
            if (deviceID.Key == null || deviceID.Value == null)
                return null;
            return deviceID.Value.FirstOrDefault();
        }

        public static string GetClientProcessID(HttpRequestMessage request)
        {
            var processID = request.Headers.FirstOrDefault(x => x.Key == "X-Process-ID");
            if (processID.Key == null || processID.Value == null)
                return null;
            return processID.Value.FirstOrDefault();
        }

        public static string GetClientProcessUser(HttpRequestMessage request)
        {
            var processUser = request.Headers.FirstOrDefault(x => x.Key == "X-Process-User");
            if (processUser.Key == null || processUser.Value == null)
                return null;
            return processUser.Value.FirstOrDefault();
        }

        /// <summary>
        /// Returns an empty string rather than null when the property is absent. GetUserFromRequest
        /// and GetAccessTokenFromRequest behave the same.
        /// </summary>
        public static string GetCompanyFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_DATABASE"))
                return request.Properties["BX_DATABASE"].ToString();
            return "";
        }
        public static string GetUserFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_USER"))
                return request.Properties["BX_USER"].ToString();
            return "";
        }
        /// <summary>
        /// Takes the first Accept-Language entry in header order and ignores its quality value.
        /// "de-DE;q=0.8, en" gives "de-DE", and no header gives an empty string.
        /// </summary>
        public static string GetLanguageFromRequest(HttpRequestMessage request)
        {
            foreach(var h in request.Headers.AcceptLanguage)
            {
                return h.Value;
            }
            return "";
        }
        public static string GetAccessTokenFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_ACCESSTOKEN"))
                return request.Properties["BX_ACCESSTOKEN"].ToString();
            return "";
        }

    }

    /// <summary>
    /// Writes each request to the NLog loggers named AccessLog and ErrorLog and keeps recent
    /// entries in a list that RequestLog exposes directly.
    /// </summary>
    public class RequestLogger
    {
        protected const string ACCESSLOGNAME = "AccessLog";
        protected const string ERRORLOGNAME = "ErrorLog";
        protected const int MEMORYRECORDS_NUM = 100;


        /// <summary>
        /// Kept public and returned as the same instance by RequestLog, so readers must lock this
        /// list while reading it.
        /// </summary>
        public List<RequestLogEntry> myRequestLogMemoryBuffer;
        public IList<RequestLogEntry> RequestLog
        {
            get { return myRequestLogMemoryBuffer; }
        }

        protected NLog.Logger myAccessLogger = NLog.LogManager.GetLogger(ACCESSLOGNAME);
        protected NLog.Logger myErrorLogger = NLog.LogManager.GetLogger(ERRORLOGNAME);
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected int myRequestLogCurrentID = 1;

        public RequestLogger()
        {
            myRequestLogMemoryBuffer = new List<RequestLogEntry>();
        }

        protected void AddLog(RequestLogEntry le)
        {
            // Readers of RequestLog lock it too: access and error logs are added from different threads
            lock (this.myRequestLogMemoryBuffer)
            {
                // The check runs before adding, so the list settles at 101 entries: at 101, the
                // oldest is dropped and the new one makes 101 again.
                if (this.myRequestLogMemoryBuffer.Count > MEMORYRECORDS_NUM)
                    this.myRequestLogMemoryBuffer.RemoveAt(0);
                this.myRequestLogMemoryBuffer.Add(le);
            }
        }

        public void LogAccess(ActionTaskInfo ti, DateTimeOffset now, double totalElapsedMillisecs, double runningElapsedMillisecs)
        {
            RequestLogEntry le = CreateRequestLogEntryFromTaskInfo(ti, now);
            myAccessLogger.Log(NLog.LogLevel.Info, string.Format("Page={0}, Uri={1}, Time={2}/{3} ms, Company={4}, User={5}, Client={6}, ClientDevice={7}", ti.Page, ti.RequestUri, totalElapsedMillisecs, runningElapsedMillisecs, ti.Company, ti.Username, ti.ClientAddress, ti.ClientDeviceID));
            AddLog(le);
        }

        /// <summary>
        /// The response body serves as both OutputData and Exception. The message goes to ErrorLog
        /// at Info level and to this class's logger at Error level.
        /// </summary>
        public void LogError(HttpRequestMessage request, HttpResponseMessage response)
        {
            RequestLogEntry le = CreateRequestLogEntryFromRequest(request, response);
            string message = string.Format("Page={0}, Message={1}, Client={2}, ClientDeviceID={3}", le.RequestUri, le.OutputData, le.ClientAddress, le.ClientDeviceID);
            myErrorLogger.Log(NLog.LogLevel.Info, message);
            logger.Error(message);
            AddLog(le);
        }

        /// <summary>
        /// Reading the body blocks until the response content is buffered. Start and End are both
        /// set to the current time, and no ID is assigned.
        /// </summary>
        protected RequestLogEntry CreateRequestLogEntryFromRequest(HttpRequestMessage request, HttpResponseMessage response)
        {
            string responsestring = response.Content.ReadAsStringAsync().Result;
            return new RequestLogEntry()
            {
                ClientAddress = MyApiControllerActionInvoker.GetClientIpAddress(request),
                ClientDeviceID = MyApiControllerActionInvoker.GetClientDeviceID(request),
                RequestUri = request.RequestUri.PathAndQuery,
                OutputData = responsestring,
                Exception = responsestring,
                Start = DateTimeOffset.Now,
                End = DateTimeOffset.Now
            };
        }

        /// <summary>
        /// IDs count up from 1 and are given only to access entries built here.
        /// </summary>
        protected RequestLogEntry CreateRequestLogEntryFromTaskInfo(ActionTaskInfo ti, DateTimeOffset now)
        {
            return new RequestLogEntry()
            {
                Company = ti.Company,
                Username = ti.Username,
                ClientAddress = ti.ClientAddress,
                ClientDeviceID = ti.ClientDeviceID,
                ID = this.myRequestLogCurrentID++,
                Create = ti.Create,
                Start = ti.Start,
                End = now,
                ControllerMethod = ti.Page,
                RequestUri = ti.RequestUri,
                Module = ti.Module,
                InputData = ti.InputData,
                OutputData = ti.OutputData,
                Exception = ti.Exception
            };
        }


    }

    /// <summary>
    /// Names shared with clients. The device, process, ExceptionMessage, StackTrace and
    /// X-ProcessingTime headers are the ones the invoker above reads or writes.
    /// </summary>
    public class ServerClientCommonHTTP
    {
        public const string COMPANYUSERSEPARATOR = "\\";
        public const string COMPANYTOKENSEPARATOR = "@";

        public const string HEADER_DEVICEID = "X-Device-ID";
        public const string HEADER_DEVICENAME = "X-Device-Name";
        public const string HEADER_EXCEPTIONMESSAGE = "ExceptionMessage";
        public const string HEADER_STACKTRACE = "StackTrace";
        public const string HEADER_PROCESSINGTIME = "X-ProcessingTime";
        public const string HEADER_PROCESSID = "X-Process-ID";
        public const string HEADER_PROCESSUSER = "X-Process-User";

    }

    /// <summary>
    /// Each single call locks m_lock. SyncLock exposes that same lock, so a caller can hold it
    /// across several calls, such as reading Count and then indexing.
    /// </summary>
    public sealed class ThreadSafeList<T>
    {
        private List<T> m_list = new List<T>();
        private object m_lock = new object();

        public object SyncLock { get { return this.m_lock; } }

        public void Add(T value)
        {
            lock (this.m_lock)
            {
                this.m_list.Add(value);
            }
        }

        public void Remove(T value)
        {
            lock (this.m_lock)
            {
                this.m_list.Remove(value);
            }
        }

        public bool Contains(T value)
        {
            lock (this.m_lock)
            {
                return this.m_list.Contains(value);
            }
        }

        public int Count
        {
            get
            {
                lock (this.m_lock)
                {
                    return this.m_list.Count;
                }
            }

        }

        public T this[int index]
        {
            get
            {
                lock (this.m_lock)
                {
                    // An index outside 0..Count-1 throws ArgumentOutOfRangeException from the
                    // inner list, after the lock is released.
                    return m_list[index];
                }
            }
            set
            {
                lock (this.m_lock)
                {
                    m_list[index] = value;
                }
            }
        }

    }


    class Program
    {
        // -port N and -modules a.dll,b.dll override the configuration; -service starts the service.
        static void Main(string[] args)
        {
            // A flag is read only when a value follows it, so "-port" as the last argument is
            // ignored. A non-numeric port makes int.Parse throw. A repeated flag keeps its last
            // value.
            var runParams = new BxServiceBrokerMain.RunParameters();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-port") runParams.ForcePort = int.Parse(args[i + 1]);
                if (args[i] == "-modules") runParams.ModulesToLoad = args[i + 1];
            }
            // "-service" may appear anywhere. Without it, the broker runs in this process through
            // BxServiceBrokerMain.Run.
            if (args.Contains("-service"))
            {
                System.ServiceProcess.ServiceBase.Run(new BrokerService(runParams));
                return;
            }
            BxServiceBrokerMain m = new BxServiceBrokerMain();
            m.Run(runParams);
        }
    }

    /// <summary>The broker as a service: OnStart runs it in service mode, OnStop stops it.</summary>
    public class BrokerService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Created with IsService set, so the broker runs in service mode.
        /// </summary>
        private readonly BxServiceBrokerMain myBroker = new BxServiceBrokerMain { IsService = true };
        private readonly BxServiceBrokerMain.RunParameters myRunParams;

        public BrokerService(BxServiceBrokerMain.RunParameters runParams)
        {
            ServiceName = BrokerConfiguration.BXSERVICE_WINDOWSSERVICENAME;
            myRunParams = runParams;
        }

        protected override void OnStart(string[] args)
        {
            myBroker.Run(myRunParams);
        }

        protected override void OnStop()
        {
            myBroker.Stop();
        }
    }



    /// <summary>
    /// Lets Web API fill each trace record through the callback, then writes it.
    /// </summary>
    public class SimpleTracer : ITraceWriter
    {
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
        {
            TraceRecord rec = new TraceRecord(request, category, level);

            traceAction(rec);

            WriteTrace(rec);
        }

        protected void WriteTrace(TraceRecord rec)
        {
            // Info records are dropped. Every other level is written to the log at Error level and
            // to the console, in the form "[Level] Operator;Operation;Message Category".
            if (rec.Level == TraceLevel.Info)
                return;
            string msg = string.Format("[{3}] {0};{1};{2}", rec.Operator, rec.Operation, rec.Message, rec.Level);
            logger.Error(msg + " " + rec.Category);
            Console.WriteLine(msg + " " + rec.Category);
        }
    }
}

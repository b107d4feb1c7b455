/*
 * Runs a watchdog loop beside the HTTP servers. Every five seconds it kills module tasks that ran
 * past their allowed time. It then wakes every thread waiting on a ModuleManager pool lock and
 * drops user connections idle for five minutes or more. All three checks work on state owned by
 * the ModuleManager given to the constructor, and access tokens are touched only under its
 * AccessTokenLock. The loop ends after RequestStop sets the shared stop event.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using System.Collections.Concurrent;

using NLog;


using BxServiceBroker.Admin.Data;

namespace BxServiceBroker
{
    // kills long running actions, wakes pool waiters and removes idle connections

    public class ControllerProcessMonitor
    {
        /// <summary>
        /// Static, so one RequestStop stops the loops of every instance. A ManualResetEvent stays
        /// set, so any later Run also exits after its first pass.
        /// </summary>
        private static ManualResetEvent myStopRequestEvent = new ManualResetEvent(false);

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        protected ModuleManager myModuleManager;


        public  ControllerProcessMonitor (ModuleManager modMan)
        {
            myModuleManager = modMan;
        }

        public void RequestStop ()
        {
            myStopRequestEvent.Set ();
        }

        protected const int CYCLE_MILLISECS = 5000;

        private const int AUTOLOGOUT_MINUTES = 5;

        /// <summary>
        /// The checks run first, then the loop waits up to CYCLE_MILLISECS. WaitOne returns true
        /// once the stop event is set, so a stop takes effect within about one cycle.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                CheckRunawayProcessesAndKill();

                CheckPools();

                CheckAccessTokens ();

                if (myStopRequestEvent.WaitOne(CYCLE_MILLISECS))
                    break;
            }
        }

        // check long running processes and kill
        protected void CheckRunawayProcessesAndKill()
        {
            IList<ActionTaskInfo>   tasks;

            // Tasks not yet started have no Start value and are skipped below.
            tasks = myModuleManager.RunningTasksInfo;

            var now = DateTimeOffset.Now;

            foreach (var task in tasks)
            {
                if (task.Start.HasValue)
                {
                    var runTime = now.Subtract(task.Start.Value);

                    // TaskMaxDuration is compared in seconds. A task started 45 s ago with a limit
                    // of 30 is killed; one at exactly 30 s is not, because the test is strictly
                    // greater.
                    if (runTime.TotalSeconds > task.TaskMaxDuration)
                    {

                        Logger.Error("Runaway task detected, killing: " + task.RequestUri);

                        myModuleManager.KillTask (task);
                    }
                }
            }
        }

        /// <summary>
        /// PulseAll needs the lock to be held. It wakes every thread blocked in Monitor.Wait on the
        /// pool's waitLock, so waiters re-check the pool at least once per cycle even if no release
        /// pulsed them.
        /// </summary>
        protected void CheckPools()
        {
            foreach (var poolEntry in myModuleManager.Pools.Values)
            {
                lock (poolEntry.waitLock)
                {
                    Monitor.PulseAll (poolEntry.waitLock);
                }
            }
        }

        protected void CheckAccessTokens()
        {
            var now = DateTimeOffset.Now;

            // AccessTokenLock must be the same lock the request path holds while changing tokens,
            // or the enumeration below could see a dictionary change under it.
            lock (myModuleManager.AccessTokenLock)
            {
                foreach (var companyName in myModuleManager.AccessTokens.Keys)
                {
                    var allUsersTokens = myModuleManager.AccessTokens[companyName];

                    foreach (string user in allUsersTokens.Keys)
                    {
                        var accessToken = allUsersTokens[user];

                        // Expired tokens are collected first and removed after the loop, because
                        // removing from a dictionary while enumerating it throws
                        // InvalidOperationException.
                        List<string> toRemove = new List<string>();

                        foreach (var connection in accessToken.connections.Values)
                        {
                            var idle = now - connection.lastAccess;

                            // Last use six minutes ago gives 6 ≥ 5, so the connection is removed.
                            // At 4.9 minutes it stays. Users left with no connections stay in the
                            // dictionary.
                            if (idle.TotalMinutes >= AUTOLOGOUT_MINUTES)
                            {
                                Logger.Error("Unused connection detected, removing: user={0} terminal={1}/{2}/{3} company={4}",
                                    connection.userName, connection.clientAddress,
                                    connection.clientDeviceID, connection.clientDeviceName, companyName);

                                toRemove.Add(connection.accessToken);
                            }
                        }

                        foreach (var tok in toRemove)
                        {
                            accessToken.connections.Remove(tok);
                        }
                    }
                }

            }
        }


    }
}

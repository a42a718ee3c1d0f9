/*
 * Watches Visual Studio debugger events and, when a debugged process starts while the loaded
 * config has Enable set, marks that process in the registry and starts a background thread that
 * waits for the process to signal a named event before launching a second debug target. The event
 * callback and the watcher thread share Global.debugedProcessPID, SessionEndedEvent and
 * iocdbgProcess. Initialize must run first to load settings and subscribe. A session-create event
 * resets SessionEndedEvent, process-create starts tracking, process-destroy tears the tracking
 * down, and session-destroy sets SessionEndedEvent so a still-waiting watcher thread returns.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Intel.OpenCL.Tools;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;


namespace Intel.OpenCL.Tools
{
    [Guid("B0E9D2B7-8F13-4f91-BBC6-5102343673E7")]
    public sealed class OCLDebugEnginePackage : Package, IDebugEventCallback2
    {
        /// <summary>
        /// Written with value "1" for the tracked process id on process creation; registry.Delete
        /// for the same id removes it when that process is destroyed.
        /// </summary>
        const string enable_STR = "CL_CONFIG_DBG_ENABLE";
        OCLDebugConfig config = new OCLDebugConfig();
        RegistryHelper registry = new RegistryHelper();
        DummyProcess iocdbgProcess = new DummyProcess();
        /// <summary>
        /// Reset on session creation and set on session destruction, so a watcher thread still
        /// waiting when the session ends wakes with index 1 instead of blocking forever.
        /// </summary>
        NamedEvent SessionEndedEvent = new NamedEvent("SessionEndedEvent");

        public OCLDebugEnginePackage()
        {
            Logger.init();
        }

        ~OCLDebugEnginePackage()
        {
        }

        /// <summary>
        /// Runs on the thread started from the process-create handler. The event name includes
        /// Global.debugedProcessPID, which is assigned before the thread starts, so the name
        /// matches the tracked process.
        /// </summary>
        void WaitForOpenCL()
        {
            Logger.log("enter thread");

            NamedEvent icldbgEvent = new NamedEvent("icldbgevent_" + Global.debugedProcessPID);
            Logger.log("created event " + icldbgEvent);

            // The array order fixes the result: 0 means the process signalled, 1 means the session
            // ended first; the wait has no timeout.
            int eventRecieved = NamedEvent.WaitAny(new NamedEvent[] { icldbgEvent, SessionEndedEvent }, System.Threading.Timeout.Infinite);

            if (eventRecieved == 0)
            {
                Logger.log("received icldbgevent");
                // Create runs before processInfo is passed to the debugger below.
                iocdbgProcess.Create();

                IVsUIShell shell = GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
                IVsDebugger2 debugger = GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger2;

                // Launches exactly one target; on failure the shell's error text is logged and the
                // thread ends.
                int result = debugger.LaunchDebugTargets2(1, iocdbgProcess.processInfo);

                if (VSConstants.S_OK != result)
                {
                    string text;
                    shell.GetErrorInfo(out text);
                    Logger.log("Error: LaunchDebugTargets2 returned " + result + ": " + text);
                    return;
                }
            }
            else if (eventRecieved == 1)
            {
                Logger.log("debug session ended without OpenCL");
            }
            else
                Logger.log("Error: received " + eventRecieved + " from WaitAny()");
        }

        /// <summary>
        /// Settings load before the callback is registered, so config.Enable is ready when the
        /// first event reaches Event.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            config.LoadSettings();

            IVsDebugger2 debugger = GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger2;
            ((IVsDebugger)debugger).AdviseDebugEventCallback(this);
        }

        int IDebugEventCallback2.Event(
            IDebugEngine2 pEngine,
            IDebugProcess2 pProcess,
            IDebugProgram2 pProgram,
            IDebugThread2 pThread,
            IDebugEvent2 pEvent,
            ref Guid riidEvent,
            uint dwAttrib)
        {
            int result = VSConstants.S_OK;

            // The six casts are independent, so an event object implementing several of these
            // interfaces runs each matching block in the order below.
            try 
            {
                IDebugSessionCreateEvent2 sessionCreateEvent = pEvent as IDebugSessionCreateEvent2;
                IDebugProcessCreateEvent2 processCreateEvent = pEvent as IDebugProcessCreateEvent2;
                IDebugProgramCreateEvent2 programCreateEvent = pEvent as IDebugProgramCreateEvent2;
                IDebugProgramDestroyEvent2 programDestroyEvent = pEvent as IDebugProgramDestroyEvent2;
                IDebugProcessDestroyEvent2 processDestroyEvent = pEvent as IDebugProcessDestroyEvent2;
                IDebugSessionDestroyEvent2 sessionDestroyEvent = pEvent as IDebugSessionDestroyEvent2;

                if (sessionCreateEvent != null)
                {
                    Logger.log("Received SessionCreateEvent");
                    SessionEndedEvent.Reset();
                }

                if (processCreateEvent != null)
                {
                    AD_PROCESS_ID[] ad_pid = new AD_PROCESS_ID[1];
                    pProcess.GetPhysicalProcessId(ad_pid);

                    Logger.log("Received processCreateEvent: " + ad_pid[0].dwProcessId);
                    // A PID of 0 means no process is tracked, so only the first process created
                    // while enabled is tracked. For example, if processes 100 and then 200 start,
                    // only 100 gets the registry value and a watcher thread; 200 is ignored until
                    // 100 is destroyed.
                    if (config.Enable && Global.debugedProcessPID == 0)
                    {
                        registry.Write(ad_pid[0].dwProcessId, enable_STR, "1");
                        Global.debugedProcessPID = (int)ad_pid[0].dwProcessId;
                        Logger.log("debugedProcessPID = " + ad_pid[0].dwProcessId);

                        System.Threading.Thread t = new System.Threading.Thread(WaitForOpenCL);
                        t.Start();
                    }
                }

                if (programCreateEvent != null)
                {
                    AD_PROCESS_ID[] ad_pid = new AD_PROCESS_ID[1];
                    pProcess.GetPhysicalProcessId(ad_pid);

                    Logger.log("Received programCreateEvent: " + ad_pid[0].dwProcessId);
                }

                if (programDestroyEvent != null)
                {
                    AD_PROCESS_ID[] ad_pid = new AD_PROCESS_ID[1];
                    pProcess.GetPhysicalProcessId(ad_pid);

                    Logger.log("Received programDestroyEvent: " + ad_pid[0].dwProcessId);
                }

                if (processDestroyEvent != null)
                {
                    AD_PROCESS_ID[] ad_pid = new AD_PROCESS_ID[1];
                    pProcess.GetPhysicalProcessId(ad_pid);

                    Logger.log("Received processDestroyEvent: " + ad_pid[0].dwProcessId);
                    // Only the tracked process triggers teardown; resetting the PID to 0 lets the
                    // next created process be tracked.
                    if (Global.debugedProcessPID == ad_pid[0].dwProcessId)
                    {
                        iocdbgProcess.Destroy();

                        Global.debugedProcessPID = 0;
                        registry.Delete(ad_pid[0].dwProcessId);
                    }
                }

                if (sessionDestroyEvent != null)
                {
                    Logger.log("Received SessionDestroyEvent");
                    SessionEndedEvent.Set();
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the debugger still receives S_OK.
                Logger.log("Error: " + e);
            }
            finally
            {
                // Runs whether or not the handler threw, releasing the COM wrapper of every
                // non-null argument passed in.
                if (pEngine != null)
                    Marshal.ReleaseComObject(pEngine);

                if (pProcess != null)
                    Marshal.ReleaseComObject(pProcess);

                if (pProgram != null)
                    Marshal.ReleaseComObject(pProgram);

                if (pThread != null)
                    Marshal.ReleaseComObject(pThread);

                if (pEvent != null)
                    Marshal.ReleaseComObject(pEvent);
            }

            return result;
        }

    }
}

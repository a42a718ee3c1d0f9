// The stand-in's shell debugger, and the debug sessions it plays: it stands for Visual Studio's
// debugger and, in the debugged process, for the OpenCL runtime that signals icldbgevent_<pid>.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Intel.OpenCL.Tools;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace VisualStudioStandIn
{
    public class Debugger
    {
        readonly VisualStudio vs;
        public IDebugEventCallback2 Callback;
        public uint LaunchedProcessId;
        public readonly ManualResetEvent Launched = new ManualResetEvent(false);

        public Debugger(VisualStudio vs)
        {
            this.vs = vs;
        }

        public int AdviseDebugEventCallback(object punkDebuggerEvents)
        {
            Callback = (IDebugEventCallback2)punkDebuggerEvents;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Succeeds only if the target process is running; else SVsUIShell's GetErrorInfo says why.
        /// </summary>
        public int LaunchDebugTargets2(uint DebugTargetCount, IntPtr pDebugTargets)
        {
            // Mono's PtrToStructure cannot read BSTR fields, so they are read one by one.
            uint processId = Field<uint>(pDebugTargets, "dwProcessId");
            Console.WriteLine("LaunchDebugTargets2: {0} process {1} ({2}) with engine {3}",
                (DEBUG_LAUNCH_OPERATION)Field<uint>(pDebugTargets, "dlo"), processId,
                Marshal.PtrToStringBSTR(Field<IntPtr>(pDebugTargets, "bstrExe")), Field<Guid>(pDebugTargets, "guidLaunchDebugEngine"));
            try
            {
                if (!Process.GetProcessById((int)processId).HasExited)
                {
                    LaunchedProcessId = processId;
                    Launched.Set();
                    return VSConstants.S_OK;
                }
            }
            catch (ArgumentException)
            {
            }
            vs.ErrorInfo = "Process " + processId + " is not running.";
            return VSConstants.E_FAIL;
        }

        static T Field<T>(IntPtr info, string name)
        {
            return (T)Marshal.PtrToStructure(info + (int)Marshal.OffsetOf(typeof(VsDebugTargetInfo2), name), typeof(T));
        }

        /// <summary>
        /// Starts a debug session of process pid in the order Visual Studio sends its events; a
        /// process that reaches OpenCL signals icldbgevent_pid when its registry flag is "1", and
        /// the launch is awaited.
        /// </summary>
        public void Begin(uint pid, bool reachesOpenCL)
        {
            Launched.Reset();
            Send(pid, typeof(IDebugSessionCreateEvent2));
            Send(pid, typeof(IDebugProcessCreateEvent2));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryHelper.KeyName + "\\" + pid))
            {
                if (reachesOpenCL && key != null && "1".Equals(key.GetValue("CL_CONFIG_DBG_ENABLE")))
                {
                    NamedEvent icldbgEvent = new NamedEvent("icldbgevent_" + pid);
                    icldbgEvent.Set();
                    Console.WriteLine("OpenCL runtime in process {0}: signalled {1}", pid, icldbgEvent);
                    Launched.WaitOne(10000);
                    GC.KeepAlive(icldbgEvent);
                }
            }
        }

        public void End(uint pid)
        {
            Send(pid, typeof(IDebugProcessDestroyEvent2));
            Send(pid, typeof(IDebugSessionDestroyEvent2));
        }

        void Send(uint pid, Type eventType)
        {
            Console.WriteLine("debug event {0}: process {1}", eventType.Name, pid);
            Guid riidEvent = eventType.GUID;
            Callback.Event(null, (IDebugProcess2)NativeObject.Create(pid, typeof(IDebugProcess2)), null, null,
                (IDebugEvent2)NativeObject.Create(pid, typeof(IDebugEvent2), eventType), ref riidEvent, 0);
        }
    }

    /// <summary>
    /// Visual Studio passes COM objects to IDebugEventCallback2.Event, and the package releases
    /// them with Marshal.ReleaseComObject: this is a native object with a vtable of QueryInterface
    /// for the interfaces it stands for, AddRef, Release and IDebugProcess2.GetPhysicalProcessId.
    /// </summary>
    static class NativeObject
    {
        delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        delegate int RefCountFn(IntPtr self);
        delegate int GetPhysicalProcessIdFn(IntPtr self, IntPtr pProcessId);

        class Instance
        {
            public Type[] interfaces;
            public uint pid;
            public int refs = 1;
        }

        static readonly Dictionary<IntPtr, Instance> instances = new Dictionary<IntPtr, Instance>();
        static readonly Delegate[] slots = {
            new QueryInterfaceFn(QueryInterface), new RefCountFn(AddRef), new RefCountFn(Release),
            new GetPhysicalProcessIdFn(GetPhysicalProcessId) };
        // IUnknown's three slots, then IDebugProcess2's methods up to GetPhysicalProcessId, the ninth.
        static readonly IntPtr vtable = Marshal.AllocHGlobal(12 * IntPtr.Size);

        static NativeObject()
        {
            for (int i = 0; i < 12; i++)
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, IntPtr.Zero);
            for (int i = 0; i < slots.Length; i++)
                Marshal.WriteIntPtr(vtable, (i < 3 ? i : 11) * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(slots[i]));
        }

        public static object Create(uint pid, params Type[] interfaces)
        {
            IntPtr self = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(self, vtable);
            lock (instances)
                instances[self] = new Instance { interfaces = interfaces, pid = pid };
            object wrapper = Marshal.GetObjectForIUnknown(self);
            Marshal.Release(self);
            return wrapper;
        }

        static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
        {
            Guid wanted = iid;
            ppv = IntPtr.Zero;
            if (wanted != VSConstants.IID_IUnknown && !Array.Exists(Get(self).interfaces, t => t.GUID == wanted))
                return VSConstants.E_NOINTERFACE;
            AddRef(self);
            ppv = self;
            return VSConstants.S_OK;
        }

        static Instance Get(IntPtr self)
        {
            lock (instances)
                return instances[self];
        }

        static int AddRef(IntPtr self)
        {
            lock (instances)
                return ++instances[self].refs;
        }

        static int Release(IntPtr self)
        {
            lock (instances)
            {
                int refs = --instances[self].refs;
                if (refs == 0)
                {
                    instances.Remove(self);
                    Marshal.FreeHGlobal(self);
                }
                return refs;
            }
        }

        static int GetPhysicalProcessId(IntPtr self, IntPtr pProcessId)
        {
            // AD_PROCESS_ID: ProcessIdType AD_PROCESS_ID_SYSTEM, then dwProcessId.
            Marshal.WriteInt32(pProcessId, 0, (int)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM);
            Marshal.WriteInt32(pProcessId, 4, (int)Get(self).pid);
            return VSConstants.S_OK;
        }
    }
}

// A plain stand-in for Visual Studio, the host of the packages of 001 and 002; it is not Visual
// Studio. It sites the real packages with the few services that they and the VS SDK call, runs
// the commands named on its command line by their .vsct symbols, and plays debug sessions.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Castle.DynamicProxy;
using Intel.OpenCL.Tools;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

namespace System.Windows
{
    // Mono has no WPF; the SDK's ThreadHelper only asks for the current application, and the SDK
    // assembly carries a ThemeInfo attribute.
    public class Application { public static Application Current { get { return null; } } }
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }
    public class ThemeInfoAttribute : Attribute { public ThemeInfoAttribute(ResourceDictionaryLocation a, ResourceDictionaryLocation b) { } }
}

namespace VisualStudioStandIn
{
    public class VisualStudio : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        static readonly ProxyGenerator generator = new ProxyGenerator();
        readonly Dictionary<Guid, object> services = new Dictionary<Guid, object>();
        readonly Dictionary<string, CommandID> symbols = new Dictionary<string, CommandID>();
        public readonly List<Package> Packages = new List<Package>();
        public readonly List<Form> Windows = new List<Form>();
        public readonly Debugger Debugger;
        public string ErrorInfo;

        static VisualStudio()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                e.Name.StartsWith("PresentationFramework,") ? typeof(VisualStudio).Assembly : null;
        }

        public VisualStudio()
        {
            // This is the host, which makes the one context that the SDK asks for.
#pragma warning disable VSSDK005
            JoinableTaskContext taskContext = new JoinableTaskContext();
#pragma warning restore VSSDK005
            Serve(typeof(SVsActivityLog), new ActivityLog(), typeof(IVsActivityLog));
            Serve(typeof(SVsTaskSchedulerService), new TaskSchedulerService(taskContext),
                typeof(IVsTaskSchedulerService), typeof(IVsTaskSchedulerService2));
            Serve(typeof(SVsUIShell), new UIShell(this), typeof(IVsUIShell));
            Serve(typeof(SVsOutputWindow), new OutputWindow(), typeof(IVsOutputWindow));
            Serve(typeof(SVsResourceManager), new ResourceManager(this), typeof(IVsResourceManager));
            Serve(typeof(SVsShellDebugger), Debugger = new Debugger(this), typeof(IVsDebugger), typeof(IVsDebugger2));

            XNamespace ns = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
            string vsct = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OCLDbgConfigPackage.vsct");
            foreach (XElement id in XDocument.Load(vsct).Descendants(ns + "IDSymbol"))
                symbols[(string)id.Attribute("name")] = new CommandID(new Guid((string)id.Parent.Attribute("value")),
                    Convert.ToInt32((string)id.Attribute("value"), 16));
        }

        /// <summary>
        /// Hands out a plain class as the VS interfaces: each call goes to its same-named method.
        /// </summary>
        public static object Proxy(object plain, Type type, params Type[] more)
        {
            return generator.CreateInterfaceProxyWithoutTarget(type, more, new Forward(plain));
        }

        public void Serve(Type service, object plain, Type type, params Type[] more)
        {
            services[service.GUID] = Proxy(plain, type, more);
        }

        public T Load<T>() where T : Package, new()
        {
            T package = new T();
            ErrorHandler.ThrowOnFailure(((IVsPackage)package).SetSite(this));
            Packages.Add(package);
            return package;
        }

        public void Close()
        {
            foreach (Package package in Packages)
                ((IVsPackage)package).Close();
            Packages.Clear();
        }

        /// <summary>
        /// Runs one command-line argument: "name" invokes the command, "name=text" passes text as
        /// its input, "name?" asks for its current value, which is returned; "debug=PID" plays a
        /// debug session of process PID that reaches OpenCL, "debug-without-opencl=PID" one that
        /// does not.
        /// </summary>
        public string Run(string arg)
        {
            string name = arg.TrimEnd('?'), text = null;
            int eq = arg.IndexOf('=');
            if (eq >= 0)
            {
                name = arg.Substring(0, eq);
                text = arg.Substring(eq + 1);
            }
            if (name == "debug" || name == "debug-without-opencl")
            {
                uint pid = uint.Parse(text);
                Debugger.Begin(pid, name == "debug");
                Debugger.End(pid);
                return null;
            }
            CommandID command;
            if (!symbols.TryGetValue(name, out command))
                throw new ArgumentException("No command " + name + " in the command table");

            IntPtr vIn = IntPtr.Zero, vOut = IntPtr.Zero;
            try
            {
                if (text != null)
                    Marshal.GetNativeVariantForObject(text, vIn = Marshal.AllocCoTaskMem(32));
                if (arg.EndsWith("?"))
                    Marshal.GetNativeVariantForObject(null, vOut = Marshal.AllocCoTaskMem(32));
                Guid group = command.Guid;
                int hr = VSConstants.S_OK;
                foreach (Package package in Packages)
                {
                    hr = ((IOleCommandTarget)package).Exec(ref group, (uint)command.ID, 0, vIn, vOut);
                    if (hr != (int)OleConstants.OLECMDERR_E_NOTSUPPORTED && hr != (int)OleConstants.OLECMDERR_E_UNKNOWNGROUP)
                        break;
                }
                ErrorHandler.ThrowOnFailure(hr);
                return (vOut == IntPtr.Zero) ? null : name + " = " + Marshal.GetObjectForNativeVariant(vOut);
            }
            finally
            {
                Marshal.FreeCoTaskMem(vIn);
                Marshal.FreeCoTaskMem(vOut);
            }
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service;
            ppvObject = services.TryGetValue(guidService, out service) ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return (service == null) ? VSConstants.E_NOINTERFACE : VSConstants.S_OK;
        }

        [STAThread]
        static void Main(string[] args)
        {
            VisualStudio vs = new VisualStudio();
            vs.Load<OCLDbgConfigPackage>();
            vs.Load<OCLDebugEnginePackage>();
            foreach (string arg in args)
            {
                try
                {
                    string text = vs.Run(arg);
                    if (text != null)
                        Console.WriteLine(text);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1}", arg, e.Message);
                }
            }
            while (Application.OpenForms.Count > 0)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            vs.Close();
        }

        class Forward : IInterceptor
        {
            readonly object plain;

            public Forward(object plain)
            {
                this.plain = plain;
            }

            public void Intercept(IInvocation invocation)
            {
                MethodInfo method = plain.GetType().GetMethod(invocation.Method.Name);
                if (method == null)
                    throw new NotImplementedException(invocation.Method.DeclaringType.Name + "." + invocation.Method.Name);
                invocation.ReturnValue = method.Invoke(plain, invocation.Arguments);
            }
        }
    }
}

// The stand-in's services: plain classes with just the members that the packages and the VS SDK
// call, handed out as the VS interfaces through VisualStudio.Proxy. They stand for Visual Studio's.
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace VisualStudioStandIn
{
    public class ActivityLog
    {
        public int LogEntry(uint actType, string pszSource, string pszDescription)
        {
            return VSConstants.S_OK;
        }
    }

    public class TaskSchedulerService
    {
        readonly JoinableTaskContext context;

        public TaskSchedulerService(JoinableTaskContext context)
        {
            this.context = context;
        }

        public object GetAsyncTaskContext()
        {
            return context;
        }
    }

    public class UIShell
    {
        readonly VisualStudio vs;

        public UIShell(VisualStudio vs)
        {
            this.vs = vs;
        }

        public int CreateToolWindow(uint grfCTW, uint dwToolWindowId, object punkTool, ref Guid rclsidTool,
            ref Guid rguidPersistenceSlot, ref Guid rguidAutoActivate, Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp,
            string pszCaption, int[] pfDefaultPosition, out IVsWindowFrame ppWindowFrame)
        {
            ppWindowFrame = (IVsWindowFrame)VisualStudio.Proxy(new WindowFrame(vs, (WindowPane)punkTool, pszCaption),
                typeof(IVsWindowFrame), typeof(IVsWindowFrame2));
            return VSConstants.S_OK;
        }

        public int GetErrorInfo(out string pbstrErrText)
        {
            pbstrErrText = vs.ErrorInfo;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Show puts the pane's control in a visible form, which stays until it is closed.
    /// </summary>
    public class WindowFrame
    {
        readonly VisualStudio vs;
        readonly WindowPane pane;
        readonly string caption;

        public WindowFrame(VisualStudio vs, WindowPane pane, string caption)
        {
            this.vs = vs;
            this.pane = pane;
            this.caption = caption;
        }

        public int Show()
        {
            Form form = new Form();
            form.Text = caption;
            Control control = (Control)pane.Window;
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            vs.Windows.Add(form);
            return VSConstants.S_OK;
        }

        public int SetProperty(int propid, object var)
        {
            return VSConstants.S_OK;
        }

        public int Advise(IVsWindowFrameNotify pNotify, out uint pdwCookie)
        {
            pdwCookie = 1;
            return VSConstants.S_OK;
        }
    }

    public class OutputWindow
    {
        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
        {
            ppPane = (IVsOutputWindowPane)VisualStudio.Proxy(new OutputWindowPane(), typeof(IVsOutputWindowPane));
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// The General pane prints to standard output.
    /// </summary>
    public class OutputWindowPane
    {
        public int OutputString(string pszOutputString)
        {
            Console.Write(pszOutputString);
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Reads "@101" as the string 101 of the package assembly's VSPackage resources.
    /// </summary>
    public class ResourceManager
    {
        readonly VisualStudio vs;

        public ResourceManager(VisualStudio vs)
        {
            this.vs = vs;
        }

        public int LoadResourceString(ref Guid guidPackage, int culture, string pszResourceName, out string pbstrValue)
        {
            Guid guid = guidPackage;
            Package package = vs.Packages.Find(p => p.GetType().GUID == guid);
            pbstrValue = new System.Resources.ResourceManager("VSPackage", package.GetType().Assembly)
                .GetString(pszResourceName.TrimStart('@'));
            return (pbstrValue == null) ? VSConstants.E_FAIL : VSConstants.S_OK;
        }
    }
}

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// The process that the kernel debug engine attaches to: a hidden, idle child process that
    /// waits on its standard input until it is destroyed.
    /// </summary>
    public class DummyProcess
    {
        /// <summary>
        /// The kernel debug engine; the engine itself is not part of this project.
        /// </summary>
        public static readonly Guid guidKernelDebugEngine = new Guid("6d8fd9e7-6bfe-47a9-b3a7-7a87bba9ec36");

        /// <summary>
        /// One VsDebugTargetInfo2 in unmanaged memory, as IVsDebugger2.LaunchDebugTargets2 takes it.
        /// </summary>
        public IntPtr processInfo = IntPtr.Zero;
        private Process process;

        public void Create()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "/bin/sh");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardInput = true;
            process = Process.Start(startInfo);

            VsDebugTargetInfo2 info = new VsDebugTargetInfo2();
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning;
            info.dwProcessId = (uint)process.Id;
            info.bstrExe = startInfo.FileName;
            info.guidLaunchDebugEngine = guidKernelDebugEngine;
            processInfo = Marshal.AllocCoTaskMem((int)info.cbSize);
            Marshal.StructureToPtr(info, processInfo, false);
            Logger.log("created dummy process " + process.Id);
        }

        public void Destroy()
        {
            if (process != null)
            {
                // Closing its input ends the idle child.
                process.StandardInput.Close();
                process.WaitForExit();
                Logger.log("dummy process " + process.Id + " ended");
                process = null;
            }
            if (processInfo != IntPtr.Zero)
            {
                Marshal.DestroyStructure(processInfo, typeof(VsDebugTargetInfo2));
                Marshal.FreeCoTaskMem(processInfo);
                processInfo = IntPtr.Zero;
            }
        }
    }
}

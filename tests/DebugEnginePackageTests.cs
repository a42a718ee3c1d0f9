using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Intel.OpenCL.Tools;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("Visual Studio")]
    public class DebugEnginePackageTests : IDisposable
    {
        readonly VisualStudioFixture fx;
        readonly OCLDebugConfig config = new OCLDebugConfig();
        readonly Process debugged = Process.Start("sleep", "60");
        readonly uint pid;
        readonly long logStart = File.Exists(Logger.FileName) ? new FileInfo(Logger.FileName).Length : 0;

        public DebugEnginePackageTests(VisualStudioFixture fx)
        {
            this.fx = fx;
            pid = (uint)debugged.Id;
        }

        public void Dispose()
        {
            debugged.Kill();
        }

        RegistryKey ProcessKey()
        {
            return Registry.CurrentUser.OpenSubKey(RegistryHelper.KeyName + "\\" + pid);
        }

        /// <summary>
        /// What this test's session added to the log, once it holds the text or after five seconds.
        /// </summary>
        string Log(string text)
        {
            string log = "";
            for (int i = 0; i < 50 && !log.Contains(text); i++, Thread.Sleep(100))
            {
                using (FileStream file = new FileStream(Logger.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Position = logStart;
                    log = new StreamReader(file).ReadToEnd();
                }
            }
            return log;
        }

        [Fact]
        public void LoadAdvisesTheShellDebuggerOfTheCallback()
        {
            fx.Invoke(() => Assert.Same(fx.Engine, fx.VS.Debugger.Callback));
        }

        [Fact]
        public void SessionReachingOpenCLLaunchesTheDummyProcessAsADebugTarget()
        {
            fx.Invoke(() =>
            {
                config.Enable = true;
                fx.VS.Debugger.Begin(pid, true);
                Assert.True(fx.VS.Debugger.Launched.WaitOne(0));
                Assert.Equal((int)pid, Global.debugedProcessPID);
                using (RegistryKey key = ProcessKey())
                    Assert.Equal("1", key.GetValue("CL_CONFIG_DBG_ENABLE"));
                Process dummy = Process.GetProcessById((int)fx.VS.Debugger.LaunchedProcessId);
                Assert.False(dummy.HasExited);

                fx.VS.Debugger.End(pid);
                Assert.True(dummy.WaitForExit(0));
                Assert.Equal(0, Global.debugedProcessPID);
                Assert.Null(ProcessKey());
                Assert.Contains("dummy process " + dummy.Id + " ended", Log("ended"));
            });
        }

        [Fact]
        public void SessionEndingWithoutOpenCLWakesTheWaiter()
        {
            fx.Invoke(() =>
            {
                config.Enable = true;
                fx.VS.Debugger.Begin(pid, false);
                fx.VS.Debugger.End(pid);
                Assert.Contains("debug session ended without OpenCL", Log("without OpenCL"));
                Assert.False(fx.VS.Debugger.Launched.WaitOne(0));
            });
        }

        [Fact]
        public void WithEnableOffNoProcessIsTracked()
        {
            fx.Invoke(() =>
            {
                config.Enable = false;
                fx.VS.Debugger.Begin(pid, true);
                Assert.Equal(0, Global.debugedProcessPID);
                Assert.Null(ProcessKey());
                fx.VS.Debugger.End(pid);
                Assert.DoesNotContain("debugedProcessPID", Log("SessionDestroyEvent"));
            });
        }
    }
}

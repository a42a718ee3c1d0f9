using System;
using System.Diagnostics;
using System.IO;
using Intel.OpenCL.Tools;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        [Fact]
        public void GetJARFullPathSearchesTheCurrentFolderThenTheSdkRootThenPath()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Under Mono the SDK root's bin\x86 is a folder of that very name.
            string[] jars = { Path.Combine(root, "cwd", "ioc.jar"), Path.Combine(root, "sdk", "bin\\x86", "ioc.jar"),
                Path.Combine(root, "path", "ioc.jar") };
            foreach (string jar in jars)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(jar));
                File.WriteAllText(jar, "");
            }
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.Combine(root, "cwd"));
            Environment.SetEnvironmentVariable("INTELOCLSDKROOT", Path.Combine(root, "sdk"));
            Environment.SetEnvironmentVariable("Path", Path.Combine(root, "nowhere") + ";" + Path.Combine(root, "path"));
            try
            {
                foreach (string jar in jars)
                {
                    Assert.Equal(jar, Program.GetJARFullPath("ioc.jar"));
                    File.Delete(jar);
                }
                Assert.Null(Program.GetJARFullPath("ioc.jar"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Environment.SetEnvironmentVariable("INTELOCLSDKROOT", null);
                Environment.SetEnvironmentVariable("Path", null);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LaunchRunsTheJarAndReturnsOnceItExitsZero()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"");
            startInfo.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ioc/bin");
            startInfo.UseShellExecute = false;
            using (Process launcher = Process.Start(startInfo))
            {
                // A message box would keep it open.
                bool exited = launcher.WaitForExit(60000);
                if (!exited)
                    launcher.Kill();
                Assert.True(exited);
                Assert.Equal(0, launcher.ExitCode);
            }
        }
    }
}

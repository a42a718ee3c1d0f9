using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Intel.OpenCL.Tools
{
	static class Program
    {
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool FreeConsole();

        private static string ArchStr
        {
            get
            {
                if (IntPtr.Size != 8)
                    return "x86";
                return "x64";
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
		static void Main(string[] args)
		{
			try
			{
                // Hide the console window
                FreeConsole();

                // Get the executable of IOC converted to JAR to be launched as a process from Launcher. 
                string strJARFile = "ioc.jar";
				string strJARFilePath = GetJARFullPath(strJARFile);

                if (strJARFilePath == null)
                {
                    MessageBox.Show("Could not find " + strJARFile + " file.\n" +
                                    "Please make sure that the SDK is properly installed.",
                                    "Failed to launch Intel OpenCL Offline Compiler",
                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Quote the path in case it contains spaces
                strJARFilePath = '"' + strJARFilePath + '"';

                // Launch Jave GUI as a process
                string strStandardOutput = "";

                Process procJOCGUI = new Process();
                procJOCGUI.StartInfo = new ProcessStartInfo("java", "-jar " + strJARFilePath + " " + ArchStr);

                // Hide OCL console window
                procJOCGUI.StartInfo.CreateNoWindow = true;
                procJOCGUI.StartInfo.ErrorDialog = true;
                procJOCGUI.StartInfo.UseShellExecute = false;
                procJOCGUI.StartInfo.RedirectStandardOutput = true;

                // Start the process
                procJOCGUI.Start();

                // Read the output and wait for the process to finish
                using (StreamReader reader = procJOCGUI.StandardOutput)
                {
                    strStandardOutput = reader.ReadToEnd();
                }
                procJOCGUI.WaitForExit();
                int iErrorCode = procJOCGUI.ExitCode;

                if (iErrorCode != 0)
                    MessageBox.Show(strStandardOutput +
                                    "\nPlease make sure that Jave runtime environtment is properly installed on the system.",
                                    "Failed to launch Intel OpenCL Offline Compiler",
                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Failed to launch Intel OpenCL Offline Compiler",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
        }

		public static string GetJARFullPath(string strJARFile)
		{
            // Get local dir containing OCL GUI Jave Application JAR file
            string strLocalDir = Path.GetFullPath(Directory.GetCurrentDirectory());

			// Search "strJARFile" in the current directory
			string filePath = Path.Combine(strLocalDir, strJARFile);
			if (File.Exists(filePath))
                return filePath;

			// Get SDK root dir containing OCL GUI Jave Application JAR file
			string strInstallDir = Environment.GetEnvironmentVariable("INTELOCLSDKROOT");

			if (strInstallDir != null && Directory.Exists(strInstallDir))
			{
                // Search "strJARFile" in %INTELOCLSDKROOT%\"bin\x86" directory	        
                filePath = Path.Combine(Path.Combine(strInstallDir, "bin\\x86"), strJARFile);
				if (File.Exists(filePath))
                    return filePath;
			}

            // Search "strJARFile" in %Path% variable
            string[] arrSysPaths = Environment.GetEnvironmentVariable("Path").Split(';');
            foreach (string strPath in arrSysPaths)
            {
                filePath = Path.Combine(strPath, strJARFile);
                if (File.Exists(filePath))
                    return filePath;
            }

            return null; // Failed to find strJARFile
		}
	}
}

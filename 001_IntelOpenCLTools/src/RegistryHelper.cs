using Microsoft.Win32;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// Keeps the debugger settings as strings under one key of HKEY_CURRENT_USER; a process being
    /// debugged gets a subkey of its own, named by its PID.
    /// </summary>
    public class RegistryHelper
    {
        public const string KeyName = "Software\\Intel\\OpenCL\\Debugger";

        /// <summary>
        /// Returns the stored value as a string, or null when it is missing.
        /// </summary>
        public string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                object value = (key == null) ? null : key.GetValue(name);
                return (value == null) ? null : value.ToString();
            }
        }

        public void Write(string name, object value)
        {
            Write(KeyName, name, value.ToString());
        }

        public void Write(uint pid, string name, string value)
        {
            Write(KeyName + "\\" + pid, name, value);
        }

        public void Delete(uint pid)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyName + "\\" + pid, false);
        }

        private static void Write(string keyName, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
            }
        }
    }
}

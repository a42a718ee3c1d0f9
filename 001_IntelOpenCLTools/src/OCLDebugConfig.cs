/*
 * Keeps the kernel debugger settings in static fields, so every instance reads and writes the same
 * values: three work item coordinates, an enable flag, a port number and a custom port flag.
 * LoadSettings fills them from storage by name through the helper methods, and SaveSettings writes
 * them back. The Enable and PortNumber setters also copy the value into this process's environment
 * variable of the same name.
 */
using System;
using System.ComponentModel;

namespace Intel.OpenCL.Tools
{
    public class OCLDebugConfig
    {
        // Environment Variables that this tool changes
        private const string wX_STR = "CL_CONFIG_DBG_WX";
        private const string wY_STR = "CL_CONFIG_DBG_WY";
        private const string wZ_STR = "CL_CONFIG_DBG_WZ";
        private const string enable_STR = "CL_CONFIG_DBG_ENABLE";
        private const string customPort_STR = "CL_CONFIG_DBG_USE_CUSTOM_PORT";
        private const string port_STR = "CL_CONFIG_DBG_PORT_NUMBER";

        private bool _autoSaveMode;

        public bool AutoSaveMode
        {
            get { return _autoSaveMode; }
            set { _autoSaveMode = value; }
        }

        /// <summary>
        /// Static backing field, shared by all instances, so a value set through one instance is
        /// seen by every other.
        /// </summary>
        private static decimal _wX;
        [Description("Work Item 1"),
        Category("Work Items")]
        public decimal wX
        {
            get { return _wX; }
            set { _wX = value; }
        }
        private static decimal _wY;
        [Description("Work Item 2"),
        Category("Work Items")]
        public decimal wY
        {
            get { return _wY; }
            set { _wY = value; }
        }
        private static decimal _wZ;
        [Description("Work Item 3"),
	    Category("Work Items")]
        public decimal wZ
        {
            get { return _wZ; }
            set { _wZ = value; }
        }


        private static bool _enable;
        [Description("Set this item to True to enable OpenCL kernel debugging"),
        Category("General Settings")]
        public bool Enable
        {
            get { return _enable; }
            set 
            { 
                _enable = value;
                // Written as "1" or "0" on every assignment, including the one LoadSettings makes.
                Environment.SetEnvironmentVariable(enable_STR, _enable ? "1" : "0" );
            }
        }

        private static decimal _portNumber;
        [Description("Set the Port Number"),
        Category("Advanced Settings")]
        public decimal PortNumber
        {
            get { return _portNumber; }
            set 
            { 
                _portNumber = value; 
                // Formatted with the current culture; for example, 5000 becomes "5000".
                Environment.SetEnvironmentVariable(port_STR, _portNumber.ToString() );
            }
        }

        private static bool _useCustomPort;
        [Description("Use custom port number"),
        Category("Advanced Settings")]
        public bool UseCustomPort
        {
            get { return _useCustomPort; }
            set 
            { 
                // No environment variable is written here, unlike Enable and PortNumber; the value
                // reaches storage only through SaveSettings.
                _useCustomPort = value; 
            }
        }

        public void LoadSettings()
        {
            // Assigns through the properties rather than the fields, so loading also sets the
            // Enable and port environment variables for this process.
            wX = GetDecimalValue(wX_STR);
            wY = GetDecimalValue(wY_STR);
            wZ = GetDecimalValue(wZ_STR);
            Enable = GetBoolValue(enable_STR);
            PortNumber = GetDecimalValue(port_STR);
            UseCustomPort = GetBoolValue(customPort_STR);
        }

        public void SaveSettings()
        {
            // Reads the backing fields directly, so saving sets no environment variable.
            SetDecimalValue(wX_STR, _wX);
            SetDecimalValue(wY_STR, _wY);
            SetDecimalValue(wZ_STR, _wZ);
            SetBoolValue(enable_STR, _enable);
            SetDecimalValue(port_STR, _portNumber);
            SetBoolValue(customPort_STR, _useCustomPort);
        }

        private RegistryHelper _reg = new RegistryHelper();
        /// <summary>
        /// Chooses storage for the helpers: true goes through _reg, false uses machine-level
        /// environment variables.
        /// </summary>
        private bool _useRegistry = true;
        #region helper functions

        private decimal GetDecimalValue(string name)
        {
            // Since the environment variables set here won't persist after the session is running,
            // their values are kept in the Registry.
            decimal retVal = 0;

            try
            {
                string value = _useRegistry ? _reg.Read(name) : Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                // A setting that has never been stored reads as 0.
                if (value == null)
                    return 0;
                retVal = Convert.ToDecimal(value);
            }
            catch
            { }
            // A read or conversion failure is caught above and leaves retVal at 0; for example,
            // "abc" gives 0.
            return retVal;
        }


        private bool GetBoolValue(string name)
        {
            try
            {
                string value = _useRegistry ? _reg.Read(name) : Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                if (value == null)
                    return false;
                // Any nonzero integer counts as true: "0" gives false and "2" gives true, while
                // non-numeric text throws and falls through to false.
                return (Convert.ToInt32(value) == 0 ? false : true);
            }
            catch { }
            return false;
        }

        private void SetDecimalValue(string name, decimal value)
        {
            try
            {
                // Any exception while writing is swallowed, so the caller gets no sign that a save
                // failed.
                if (_useRegistry)
                    _reg.Write(name, value);
                else
                    Environment.SetEnvironmentVariable(name, value.ToString(), EnvironmentVariableTarget.Machine);
            }
            catch { }
        }

        private void SetBoolValue(string name, bool value)
        {
            try
            {
                // Stored as "1" or "0", the same form GetBoolValue parses back.
                if (_useRegistry)
                    _reg.Write(name, value ? "1" : "0");
                else
                    Environment.SetEnvironmentVariable(name, value ?  "1" : "0", EnvironmentVariableTarget.Machine);
            }
            catch { }
        }

        #endregion
    }
}

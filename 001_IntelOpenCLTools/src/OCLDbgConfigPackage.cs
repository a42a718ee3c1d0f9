using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.ComponentModel.Design;

using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using System.Collections;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// The tool window is transient, so it is not reopened automatically when the environment
    /// restarts.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideMenuResource(1000, 1)]
    [ProvideLoadKey("Standard", "2.0", "Intel OpenCL Debugger Config", "Intel Corporation", 104)]
    [ProvideToolWindow(typeof(OCLDebugPropertiesPane), Transient = true, PositionX = 250, PositionY = 250, Width = 160, Height = 180)] 
    
    [Guid("15CC8EF1-2E3D-46c3-8BF5-3CEF0E35BA0A")]
    [DefaultRegistryRoot("Microsoft\\VisualStudio\\9.0Exp")]
    [ComVisible(true)]
    public class OCLDbgConfigPackage : Package
    {
        /// <summary>
        /// Holds the text last entered in the work item combo; it stays null until the first entry
        /// and is returned when the IDE asks for the current value.
        /// </summary>
        private string currentWIComboChoice;

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public OCLDbgConfigPackage()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentUICulture, "Entering constructor for: {0}", this.ToString()));
        }

        #region Initialization
        /// <summary>
        /// Saves the settings, on the finalizer thread, of a package collected without being closed.
        /// </summary>
        ~OCLDbgConfigPackage()
        {
            System.Diagnostics.Trace.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Entering destructor for: {0}", this.ToString()));
            config.SaveSettings();
        }

        /// <summary>
        /// Visual Studio closes the package when it shuts down; the settings are saved then, so the
        /// finalizer need not save them again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            config.SaveSettings();
            GC.SuppressFinalize(this);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentUICulture, "Entering Initialize() of: {0}", this.ToString()));
            base.Initialize();

            // Retrieve the Menu Service, which is the interface we will use to create the menu and commands
            OleMenuCommandService oleMenuCommandService = GetService(typeof(IMenuCommandService)) 
                as OleMenuCommandService;

            if (null != oleMenuCommandService)
            {
                // Now create the command for the menu item.
                CommandID cmdidConfigDialog = new CommandID(GuidsList.guidOclDbgCmdSet, PkgCmdIDList.cmdidConfigDialog);

                MenuCommand oclDbgConfigDialogCommand = new OleMenuCommand(
                            new EventHandler(ShowConfigDialogCommandCallback), cmdidConfigDialog);

                oleMenuCommandService.AddCommand(oclDbgConfigDialogCommand);

                // Now create the command that shows the tool window.
                CommandID cmdidConfigWindow = new CommandID(GuidsList.guidOclDbgCmdSet, PkgCmdIDList.cmdidConfigWindow);
                MenuCommand configWindowCommand = new OleMenuCommand(
                            new EventHandler(ConfigWindowCommandCallback), cmdidConfigWindow);

                oleMenuCommandService.AddCommand(configWindowCommand);

                // Now create the toolbar commands: the Enable toggle and the work item combo.
                oleMenuCommandService.AddCommand(new OleMenuCommand(new EventHandler(ToolBarEnableCommandCallback),
                            new CommandID(GuidsList.guidOclDbgCmdSet, PkgCmdIDList.cmdidToolBarEnable)));
                oleMenuCommandService.AddCommand(new OleMenuCommand(new EventHandler(OnMenuOclWICombo),
                            new CommandID(GuidsList.guidOclDbgCmdSet, PkgCmdIDList.cmdidOclWICombo)));

                // Settings load only if the menu service was found, so without that service the
                // configuration keeps its default values.
                config.LoadSettings();
            }
        }
        #endregion

        /// <summary>
        /// This method loads a localized string based on the specified resource.
        /// </summary>
        /// <param name="resourceName">Resource to load</param>
        /// <returns>String loaded for the specified resource</returns>
        internal string GetResourceString(string resourceName)
        {
            string resourceValue;
            IVsResourceManager resourceManager = (IVsResourceManager)GetService(typeof(SVsResourceManager));
            if (resourceManager == null)
            {
                throw new InvalidOperationException("Could not get SVsResourceManager service. Make sure the package is Sited before calling this method");
            }
            Guid packageGuid = this.GetType().GUID;
            // The -1 culture argument lets the resource manager pick the culture for the lookup.
            int hr = resourceManager.LoadResourceString(ref packageGuid, -1, resourceName, out resourceValue);
            ErrorHandler.ThrowOnFailure(hr);
            return resourceValue;
        }

        private void OutputCommandString(string text)
        {
            // Build the string that will be outputed.
            StringBuilder stringToShow = new StringBuilder();
            stringToShow.AppendFormat("Intel OpenCL Kernel Debugger: {0}\n", text);

            // For debugging purpose (only visible using DbgView or VSTS Test Edition debugger).
            System.Diagnostics.Trace.WriteLine(stringToShow.ToString());

            // Now get a reference to the Output Window.
            IVsOutputWindow outputWindow = GetService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow == null)
            {
                Trace.WriteLine("Failed to get a reference to IVsOutputWindow");
                return;
            }

            // Now get the General output window pane.
            Guid guidGeneralOutputWindowPane = VSConstants.GUID_OutWindowGeneralPane;
            IVsOutputWindowPane windowPane;
            if (ErrorHandler.Failed(outputWindow.GetPane(ref guidGeneralOutputWindowPane, out windowPane)))
            {
                Trace.WriteLine("Failed to get a reference to the Output window General pane");
                return;
            }

            // Output the message.
            if (ErrorHandler.Failed(windowPane.OutputString(stringToShow.ToString())))
            {
                Trace.WriteLine("Failed to write on the Output window");
                return;
            }
        }

        private OCLDebugConfig config = new OCLDebugConfig();

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "Intel.OpenCL.Tools.OCLDbgConfigPackage.OutputCommandString(System.String)")]
        private void ShowConfigDialogCommandCallback(object caller, EventArgs args)
        {
            OclDebugConfigDialog dlg = new OclDebugConfigDialog(config);
            dlg.ShowDialog();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "Intel.OpenCL.Tools.OCLDbgConfigPackage.OutputCommandString(System.String)")]
        private void ToolBarEnableCommandCallback(object caller, EventArgs args)
        {
            // Flips the toolbar check state and copies it into Enable, which also updates the
            // process environment immediately.
            OleMenuCommand c = caller as OleMenuCommand;
            if (c != null)
            {
                c.Checked = !c.Checked;
                config.Enable = c.Checked;
            }
            OutputCommandString("Zoom Command Callback.");          
        }

        /// <summary>
        /// Shows the tool window when the menu item is clicked.
        /// </summary>
        /// <param name="caller">The event sender.</param>
        /// <param name="args">The event args.</param>
        private void ConfigWindowCommandCallback(object caller, EventArgs args)
        {
            // Get the instance number 0 of this tool window. This window is single instance so this instance
            // is actually the only one. 
            // The last flag is set to true so that if the tool window does not exists it will be created.
            ToolWindowPane window = this.FindToolWindow(typeof(OCLDebugPropertiesPane), 0, true);
            if (null == window)
            {
                throw new COMException(GetResourceString("@101"));
            }

            IVsWindowFrame windowFrame = window.Frame as IVsWindowFrame;
            if(null == windowFrame) 
			    throw new COMException(GetResourceString("@102"));
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        private void OnBeforeQueryStatus(object sender, EventArgs e)
        {
        }

        private void OnMenuOclWICombo(Object sender, EventArgs e)
        {
            // Reference equality with EventArgs.Empty catches calls made without real command
            // arguments.
            if (e == EventArgs.Empty)
            {
                // For Testing use only.
                throw (new Exception("Event Args Required"));
            }
            
            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;

            if (eventArgs != null)
            {
                object input = eventArgs.InValue;
                IntPtr vOut = eventArgs.OutValue;
                // both can't be non-null
                if (vOut != IntPtr.Zero && input != null)
                {
                    throw (new Exception("Both In Out Params Illegal"));
                }

                // when vOut is non-NULL, the IDE is requesting the current value for the combo
                if (vOut != IntPtr.Zero)
                {
                    // Writes the current choice as a VARIANT into IDE-owned memory; a null choice
                    // yields an empty variant.
                    Marshal.GetNativeVariantForObject(currentWIComboChoice, vOut);
                }
                else if (input != null)
                {
                    // new value was selected or typed in
                    string newChoice = input.ToString();
                    
                    if (!string.IsNullOrEmpty(newChoice))
                    {
                        // The text is kept even if it fails to parse, so the combo shows it while
                        // the work items stay unchanged.
                        currentWIComboChoice = newChoice;
                        ArrayList wi = GetWorkItems(newChoice);

                        // A null result means parsing failed, and the previous work item values
                        // are kept.
                        if (wi != null)
                        {
                            // Only the first three values are used; extra numbers in the input are
                            // ignored.
                            config.wX = (decimal)wi[0];
                            config.wY = (decimal)wi[1];
                            config.wZ = (decimal)wi[2];
                        }
                    }
                    else // newChoice is null or empty string
                    {
                        throw (new Exception("Empty String Illegal"));
                    }
                }
                else // both vOut and input are null - shouldn't happen
                {
                    throw (new Exception("Both In Out Params Illegal"));
                }
            }
            else // EventArgs are not OleMenuCmdEventArgs
            {
                throw (new Exception("Event Args Required"));
            }
        }

        // Parses a string of the form "( WI_0, WI_1, WI_2)" (the parentheeses are optional).
        // Returns an ArrayList of three numbers - the first will be "WI_0", and so forth.
        // Each can be separated by comma, semicolon or space with any additional blank spaces.
        // Returns null if a parsing error occurred.
        // Fills in with "0" if fewer than three values.
        private ArrayList GetWorkItems(string input)
        {
            // Brackets, quotes and punctuation all become spaces, so "(1, 2; 3)" turns into "1  2
            // 3" before it is checked.
            char[] seps = { ';', '"', '(', ')', '{', '}', '[', ']', ',' };
            for (int i = 0; i < seps.Length; ++i)
            {
                input = input.Replace(seps[i], ' ');
            }
            input = input.Trim();

            // Check if each character in the string is either a digit or whitespace
            for (int i = 0; i < input.Length; ++i)
            {
                // Only ASCII space counts as whitespace here; tabs, minus signs and decimal points
                // all make the parse fail.
                if (!(Char.IsDigit(input[i]) || input[i] == ' '))
                    return null;
            }

            char[] sep = { ' ' };
            // Repeated spaces give empty tokens, which are skipped below.
            string[] tokens = input.Split(sep);

            ArrayList workItems = new ArrayList();
            for (int i = 0; i < tokens.Length; ++i)
            {
                if (!String.IsNullOrEmpty(tokens[i]))
                    workItems.Add(Convert.ToDecimal(tokens[i]));
            }

            int count = workItems.Count;
            // Pads to three values, so "5" gives 5, 0, 0 and an empty input gives 0, 0, 0.
            for (int i = count; i < 3; ++i)
                workItems.Add(new decimal(0));

            return workItems;
        }


    }

}

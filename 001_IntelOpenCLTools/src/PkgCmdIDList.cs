/*
 * Command IDs that the package pairs with its command set GUID to register the config dialog, tool
 * window, Enable toggle and work item combo commands.
 */
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;

namespace Intel.OpenCL.Tools
{
    public static class PkgCmdIDList
    {
        public const int cmdidConfigDialog = 0x2001;
        public const int cmdidConfigWindow = 0x2002;
        public const int cmdidToolBarEnable = 0x2003;
        public const int cmdidOclWICombo = 0x2004;
    }
}

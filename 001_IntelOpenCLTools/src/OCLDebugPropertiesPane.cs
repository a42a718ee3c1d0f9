using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// The tool window shows the settings in a property grid; OCLDebugConfig's fields are static,
    /// so it edits the same values as the dialog.
    /// </summary>
    [Guid("f50977a0-beb6-4a87-8b4e-9c9c6f5b622b")]
    public class OCLDebugPropertiesPane : ToolWindowPane
    {
        private PropertyGrid grid = new PropertyGrid();

        public OCLDebugPropertiesPane() : base(null)
        {
            Caption = "Intel OpenCL Kernel Debugger";
            grid.SelectedObject = new OCLDebugConfig();
        }

        public override IWin32Window Window
        {
            get { return grid; }
        }
    }
}

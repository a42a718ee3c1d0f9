using System.Windows.Forms;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// Edits the given settings in a property grid, which sets the properties as they change;
    /// OK closes the dialog.
    /// </summary>
    public class OclDebugConfigDialog : Form
    {
        public OclDebugConfigDialog(OCLDebugConfig config)
        {
            Text = "Intel OpenCL Kernel Debugger Settings";
            PropertyGrid grid = new PropertyGrid();
            grid.Dock = DockStyle.Fill;
            grid.SelectedObject = config;

            Button ok = new Button();
            ok.Text = "OK";
            ok.Dock = DockStyle.Bottom;
            ok.DialogResult = DialogResult.OK;
            AcceptButton = ok;

            Controls.Add(grid);
            Controls.Add(ok);
        }
    }
}

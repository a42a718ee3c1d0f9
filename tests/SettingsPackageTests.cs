using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Intel.OpenCL.Tools;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using VisualStudioStandIn;
using Xunit;

namespace Tests
{
    [Collection("Visual Studio")]
    public class SettingsPackageTests
    {
        readonly VisualStudioFixture fx;
        readonly OCLDebugConfig config = new OCLDebugConfig();

        public SettingsPackageTests(VisualStudioFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void LoadRegistersTheFourCommands()
        {
            fx.Invoke(() =>
            {
                Guid group = GuidsList.guidOclDbgCmdSet;
                OLECMD[] commands = new[] { PkgCmdIDList.cmdidConfigDialog, PkgCmdIDList.cmdidConfigWindow,
                    PkgCmdIDList.cmdidToolBarEnable, PkgCmdIDList.cmdidOclWICombo }.Select(id => new OLECMD { cmdID = (uint)id }).ToArray();
                foreach (OLECMD[] command in commands.Select(c => new[] { c }))
                {
                    Assert.Equal(0, ((IOleCommandTarget)fx.VS.Packages[0]).QueryStatus(ref group, 1, command, IntPtr.Zero));
                    Assert.NotEqual(0u, command[0].cmdf & (uint)OLECMDF.OLECMDF_SUPPORTED);
                }
            });
        }

        [Fact]
        public void ConfigDialogEditsTheSettingsAndClosesWithOK()
        {
            fx.Invoke(() =>
            {
                object shown = null;
                EventHandler onIdle = null;
                onIdle = (sender, e) =>
                {
                    OclDebugConfigDialog dialog = Application.OpenForms.OfType<OclDebugConfigDialog>().FirstOrDefault();
                    if (dialog == null)
                        return;
                    Application.Idle -= onIdle;
                    shown = dialog.Controls.OfType<PropertyGrid>().Single().SelectedObject;
                    TypeDescriptor.GetProperties(shown)["PortNumber"].SetValue(shown, 4711m);
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                Application.Idle += onIdle;
                fx.VS.Run("cmdidConfigDialog");
                Assert.IsType<OCLDebugConfig>(shown);
                Assert.Equal(4711m, config.PortNumber);
                Assert.Equal("4711", Environment.GetEnvironmentVariable("CL_CONFIG_DBG_PORT_NUMBER"));
            });
        }

        [Fact]
        public void ConfigWindowShowsTheSharedSettings()
        {
            fx.Invoke(() =>
            {
                fx.VS.Run("cmdidOclWICombo=7");
                fx.VS.Run("cmdidConfigWindow");
                Form window = fx.VS.Windows.Last();
                Assert.True(window.Visible);
                Assert.Equal(7m, ((OCLDebugConfig)window.Controls.OfType<PropertyGrid>().Single().SelectedObject).wX);
                window.Close();
            });
        }

        [Fact]
        public void ToolBarToggleFlipsEnableAndWritesToTheOutputWindow()
        {
            fx.Invoke(() =>
            {
                TextWriter stdout = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    fx.VS.Run("cmdidToolBarEnable");
                    bool first = config.Enable;
                    Assert.Equal(first ? "1" : "0", Environment.GetEnvironmentVariable("CL_CONFIG_DBG_ENABLE"));
                    fx.VS.Run("cmdidToolBarEnable");
                    Assert.Equal(!first, config.Enable);
                    Assert.Equal(first ? "0" : "1", Environment.GetEnvironmentVariable("CL_CONFIG_DBG_ENABLE"));
                }
                finally
                {
                    Console.SetOut(stdout);
                }
                Assert.StartsWith("Intel OpenCL Kernel Debugger: ", output.ToString());
            });
        }

        [Fact]
        public void WorkItemComboSetsTheWorkItemsAndAnswersWithItsText()
        {
            fx.Invoke(() =>
            {
                fx.VS.Run("cmdidOclWICombo=(1, 2; 3)");
                Assert.Equal(new[] { 1m, 2m, 3m }, new[] { config.wX, config.wY, config.wZ });
                Assert.Equal("cmdidOclWICombo = (1, 2; 3)", fx.VS.Run("cmdidOclWICombo?"));
            });
        }

        [Theory]
        [InlineData("5", 5, 0, 0)]
        [InlineData("[4 5 6 7]", 4, 5, 6)]
        public void WorkItemsMissingAreZeroAndExtraOnesIgnored(string text, int x, int y, int z)
        {
            fx.Invoke(() =>
            {
                fx.VS.Run("cmdidOclWICombo=" + text);
                Assert.Equal(new decimal[] { x, y, z }, new[] { config.wX, config.wY, config.wZ });
            });
        }

        [Fact]
        public void WorkItemTextThatDoesNotParseIsKeptWhileTheWorkItemsStay()
        {
            fx.Invoke(() =>
            {
                fx.VS.Run("cmdidOclWICombo=1 2 3");
                fx.VS.Run("cmdidOclWICombo=1.5");
                Assert.Equal(new[] { 1m, 2m, 3m }, new[] { config.wX, config.wY, config.wZ });
                Assert.Equal("cmdidOclWICombo = 1.5", fx.VS.Run("cmdidOclWICombo?"));
            });
        }

        [Fact]
        public void WorkItemComboRefusesEmptyTextAndMissingArguments()
        {
            Assert.Equal("Empty String Illegal",
                Assert.ThrowsAny<Exception>(() => fx.Invoke(() => fx.VS.Run("cmdidOclWICombo="))).Message);
            Assert.Equal("Both In Out Params Illegal",
                Assert.ThrowsAny<Exception>(() => fx.Invoke(() => fx.VS.Run("cmdidOclWICombo"))).Message);
        }

        [Fact]
        public void SettingsAreSavedWhenThePackageIsClosedAndReadBackByTheNextLoad()
        {
            fx.Invoke(() =>
            {
                new RegistryHelper().Write("CL_CONFIG_DBG_WX", "0");
                VisualStudio vs = new VisualStudio();
                vs.Load<OCLDbgConfigPackage>();
                config.wX = 4;
                config.UseCustomPort = true;
                vs.Close();
                Assert.Equal("4", new RegistryHelper().Read("CL_CONFIG_DBG_WX"));

                config.wX = 0;
                config.UseCustomPort = false;
                nextLoad = new VisualStudio().Load<OCLDbgConfigPackage>();
                Assert.Equal(4m, config.wX);
                Assert.True(config.UseCustomPort);
            });
        }

        // Kept loaded, so that its finalizer saves nothing over the values of later tests.
        static OCLDbgConfigPackage nextLoad;

        [Fact]
        public void LoadSettingsTurnsMissingAndBadValuesIntoZeroAndFalse()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryHelper.KeyName))
            {
                key.DeleteValue("CL_CONFIG_DBG_WX", false);
                key.DeleteValue("CL_CONFIG_DBG_ENABLE", false);
            }
            config.wX = 3;
            config.Enable = true;
            config.LoadSettings();
            Assert.Equal(0m, config.wX);
            Assert.Equal("0", Environment.GetEnvironmentVariable("CL_CONFIG_DBG_ENABLE"));

            RegistryHelper registry = new RegistryHelper();
            registry.Write("CL_CONFIG_DBG_WY", "two");
            registry.Write("CL_CONFIG_DBG_ENABLE", "2");
            registry.Write("CL_CONFIG_DBG_USE_CUSTOM_PORT", "yes");
            config.wY = 3;
            config.UseCustomPort = true;
            config.LoadSettings();
            Assert.Equal(0m, config.wY);
            Assert.True(config.Enable);
            Assert.False(config.UseCustomPort);
        }
    }
}

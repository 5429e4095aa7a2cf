/*
 * Runs the add-in's start path against StandInApp. Registration is cleared, Program.Load runs with
 * the sample assembly, and the task pane is checked. Opening and closing the host window must then
 * remove and dispose the pane, leave the registry as before, and log the disconnect.
 * SampleAssembly, used by the other test classes, is found five folders above the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SheetMetalDxfExporter;
using SolidWorks.Interop.sldworks;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class HostTests
    {
        internal static readonly string SampleAssembly = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(HostTests).Assembly.Location), "..", "..", "..", "..", "..", "stubs", "samples", "frame.SLDASM"));

        private static string[] RegisteredAddins()
        {
            // Lists add-in key names under HKLM. A missing key gives an empty list, and sorting
            // makes the before-and-after comparison independent of order.
            using (RegistryKey addins = Registry.LocalMachine.OpenSubKey(Program.AddinsKey))
                return addins?.GetSubKeyNames().OrderBy(n => n).ToArray() ?? new string[0];
        }

        [Fact]
        public void StartConnectsTheTaskPaneOnTheSampleAssemblyAndDisconnectsWhenTheWindowCloses()
        {
            // Unregistered first, as an earlier start leaves the add-in registered.
            Program.CallRegistrationMethods(typeof(SwAddin).Assembly, typeof(ComUnregisterFunctionAttribute));
            string[] before = RegisteredAddins();
            StandInApp app = new StandInApp();

            // Load must return the SwAddin instance, leave frame.SLDASM active, and add exactly
            // one task pane view.
            var addin = Program.Load(app, typeof(SwAddin).Assembly, SampleAssembly);

            Assert.IsType<SwAddin>(addin);
            Assert.Equal("frame.SLDASM", ((ModelDoc2)app.ActiveDoc).GetTitle());
            TaskPaneUI pane = Assert.IsType<TaskPaneUI>(app.TaskpaneViews.Single().Control);
            using (Form window = Program.CreateWindow(app, addin))
            {
                Assert.Same(window, pane.FindForm());
                window.Show();
                // Closing the window must disconnect the add-in, which removes the task pane view
                // and disposes its control.
                window.Close();
            }
            Assert.Empty(app.TaskpaneViews);
            Assert.True(pane.IsDisposed);

            // Unregistering again undoes the registration done during the run, so the registry
            // must match the first read.
            Program.CallRegistrationMethods(typeof(SwAddin).Assembly, typeof(ComUnregisterFunctionAttribute));
            Assert.Equal(before, RegisteredAddins());
            Assert.Contains("flat2dxf disconnect ok.", File.ReadAllText(Logger.LogPath));
        }
    }
}

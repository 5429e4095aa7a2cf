// Stand-in for SolidWorks (not part of the add-in): the host program.
//   SwHost.exe <add-in dll> <document> [--unregister]
// Does RegAsm's part (the add-in's [ComRegisterFunction] method, or with --unregister its
// [ComUnregisterFunction] method, then exits), finds the add-in under the registry key
// SOFTWARE\SolidWorks\Addins\{GUID}, creates it, opens the document, calls ConnectToSW, shows the
// add-in's task pane in a window and calls DisconnectFromSW when the window closes.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorksStandIn
{
    public static class Program
    {
        public const string AddinsKey = @"SOFTWARE\SolidWorks\Addins";
        public const int AddinCookie = 1;

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SwHost.exe <add-in dll> <document> [--unregister]");
                return 2;
            }
            Assembly addinAssembly = Assembly.LoadFrom(args[0]);
            if (args.Contains("--unregister"))
            {
                CallRegistrationMethods(addinAssembly, typeof(ComUnregisterFunctionAttribute));
                return 0;
            }
            Application.EnableVisualStyles();
            StandInApp app = new StandInApp();
            ISwAddin addin = Load(app, addinAssembly, args.Length > 1 ? args[1] : null);
            if (addin == null)
            {
                Console.Error.WriteLine("No add-in of " + args[0] + " is registered under HKLM\\" + AddinsKey);
                return 1;
            }
            using (Form window = CreateWindow(app, addin))
                Application.Run(window);
            return 0;
        }

        /// <summary>
        /// Registers the add-in, creates the class registered under the add-ins key, opens the
        /// document (when given) and connects the add-in; null when no class is registered.
        /// </summary>
        public static ISwAddin Load(StandInApp app, Assembly addinAssembly, string documentPath)
        {
            CallRegistrationMethods(addinAssembly, typeof(ComRegisterFunctionAttribute));
            ISwAddin addin = CreateRegisteredAddin(addinAssembly);
            if (addin == null) return null;
            if (!string.IsNullOrEmpty(documentPath))
            {
                int errors = 0, warnings = 0;
                string extension = System.IO.Path.GetExtension(documentPath).ToUpperInvariant();
                swDocumentTypes_e type = extension == ".SLDASM" ? swDocumentTypes_e.swDocASSEMBLY
                    : extension == ".SLDDRW" ? swDocumentTypes_e.swDocDRAWING : swDocumentTypes_e.swDocPART;
                if (app.OpenDoc6(documentPath, (int)type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref errors, ref warnings) == null)
                    Console.Error.WriteLine("Could not open " + documentPath + " (error " + errors + ")");
            }
            addin.ConnectToSW(app, AddinCookie);
            return addin;
        }

        /// <summary>RegAsm's part: calls the static method carrying <paramref name="attribute"/> on each public class.</summary>
        public static void CallRegistrationMethods(Assembly addinAssembly, Type attribute)
        {
            foreach (Type type in addinAssembly.GetExportedTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Where(m => m.IsDefined(attribute, false)))
                {
                    method.Invoke(null, new object[] { type });
                }
            }
        }

        /// <summary>The add-in class whose GUID names a key under SOFTWARE\SolidWorks\Addins, created.</summary>
        public static ISwAddin CreateRegisteredAddin(Assembly addinAssembly)
        {
            using (RegistryKey addins = Registry.LocalMachine.OpenSubKey(AddinsKey))
            {
                if (addins == null) return null;
                var registered = addins.GetSubKeyNames().Select(n => Guid.TryParse(n, out Guid g) ? g : Guid.Empty).ToList();
                Type type = addinAssembly.GetExportedTypes()
                    .FirstOrDefault(t => typeof(ISwAddin).IsAssignableFrom(t) && !t.IsAbstract && registered.Contains(t.GUID));
                return type == null ? null : (ISwAddin)Activator.CreateInstance(type);
            }
        }

        /// <summary>
        /// The main window: the open document's components, and the add-in's task panes docked on
        /// the right. Closing it disconnects the add-in.
        /// </summary>
        public static Form CreateWindow(StandInApp app, ISwAddin addin)
        {
            ModelDoc2 doc = app.ActiveDoc as ModelDoc2;
            Form window = new Form { Text = "SolidWorks stand-in - " + (doc?.GetTitle() ?? "no document"), Width = 1100, Height = 750 };
            ListBox tree = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            tree.Items.Add(doc?.GetPathName() ?? "no document");
            foreach (StandInComponent c in (app.ActiveDoc as StandInAssembly)?.Components ?? Enumerable.Empty<StandInComponent>())
                tree.Items.Add("  " + System.IO.Path.GetFileName(c.Path) + " <" + c.ReferencedConfiguration + ">"
                    + (c.IsSuppressed() ? " (suppressed)" : "") + (c.Visible == (int)swComponentVisibilityState_e.swComponentHidden ? " (hidden)" : ""));
            window.Controls.Add(tree);
            foreach (StandInTaskpaneView view in app.TaskpaneViews.Where(v => v.Control != null))
            {
                view.Control.Dock = DockStyle.Fill;
                Panel pane = new Panel { Dock = DockStyle.Right, Width = 420 };
                pane.Controls.Add(view.Control);
                window.Controls.Add(pane);
            }
            window.FormClosed += (s, e) => addin.DisconnectFromSW();
            return window;
        }
    }
}

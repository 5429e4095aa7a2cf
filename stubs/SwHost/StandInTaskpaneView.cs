// Stand-in for SolidWorks (not part of the add-in): a task pane view. AddControl creates the
// control as COM would from its ProgId: the public class of the loaded assemblies whose [ProgId]
// (or full name) matches. The host window docks the control.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public class StandInTaskpaneView : ITaskpaneView
    {
        private readonly StandInApp _app;

        public StandInTaskpaneView(StandInApp app, string title, string iconPath)
        {
            _app = app;
            Title = title;
            IconPath = iconPath;
        }

        public string Title { get; }

        public string IconPath { get; }

        public Control Control { get; private set; }

        public object AddControl(string ProgId, string LicenseKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetExportedTypes(); } catch (Exception) { return new Type[0]; } })
                .FirstOrDefault(t => string.Equals(t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                        .Cast<ProgIdAttribute>().Select(p => p.Value).FirstOrDefault() ?? t.FullName, ProgId, StringComparison.OrdinalIgnoreCase));
            if (type == null) return null;
            object instance = Activator.CreateInstance(type);
            Control = instance as Control;
            return instance;
        }

        /// <summary>Takes the control out of its window; the add-in disposes it.</summary>
        public bool DeleteView()
        {
            Control?.Parent?.Controls.Remove(Control);
            Control = null;
            return _app.TaskpaneViews.Remove(this);
        }
    }
}

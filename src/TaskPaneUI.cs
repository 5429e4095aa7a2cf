using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter
{
    [ComVisible(true)]
    [Guid("5C3E9A71-2B4D-4E8F-9A6B-7D1C2E3F4A5B")]
    [ProgId("flat2dxf.TaskPaneUI")]
    public class TaskPaneUI : UserControl
    {
        private ISldWorks _swApp;

        public void Initialize(ISldWorks swApp)
        {
            _swApp = swApp;
        }
    }
}

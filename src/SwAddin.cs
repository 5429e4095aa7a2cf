/*
 * SolidWorks add-in entry point. Its COM registration hooks add or remove the add-in's key under
 * the SolidWorks Addins registry branch. ConnectToSW wires up logging, the application callback,
 * localization and licensing, then builds a task pane that hosts TaskPaneUI. DisconnectFromSW
 * tears the pane down and releases the COM references. Logger.Initialize must run first so that
 * later failures are logged, and CreateTaskPane needs both _swApp and localization ready. Task
 * pane failures are caught inside CreateTaskPane, so the add-in can still report a successful
 * connect without a pane.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SheetMetalDxfExporter
{
    [Guid(SwAddin.AddinGuid)]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SwAddin : ISwAddin
    {
        public const string AddinGuid = "A8F1B7D4-3E2C-4F9A-B8C7-1D2E3F4A5B6C";
        public const string AddinTitle = "flat2dxf";
        public const string AddinDesc = "Aktif montajdaki sac metal parçaları otomatik DXF olarak dışa aktarır.";

        /// <summary>
        /// Application object set in ConnectToSW; CreateTaskPane and the UI depend on it, and it is
        /// released and nulled on disconnect.
        /// </summary>
        private ISldWorks _swApp;
        private int _addinCookie;
        /// <summary>
        /// Both pane objects are created together in CreateTaskPane and cleared together in
        /// DisconnectFromSW.
        /// </summary>
        private ITaskpaneView _taskpaneView;
        private TaskPaneUI _taskpaneControl;

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // The tripled braces produce literal braces around the GUID, so the key name takes the
            // braced form {GUID}.
            string keyPath = string.Format(@"SOFTWARE\SolidWorks\Addins\{{{0}}}", t.GUID);
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // The key's default value is the DWORD SolidWorks reads to decide whether to load
                // the add-in at startup; 0 leaves it off.
                rk.SetValue(null, 0, RegistryValueKind.DWord);
                rk.SetValue("Title", AddinTitle);
                rk.SetValue("Description", AddinDesc);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                // Passing false means a missing key does not throw; the catch absorbs any other
                // failure, such as insufficient registry rights.
                Registry.LocalMachine.DeleteSubKey(
                    string.Format(@"SOFTWARE\SolidWorks\Addins\{{{0}}}", t.GUID), false);
            }
            catch (Exception)
            {
                // Ignore.
            }
        }

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                Logger.Initialize();
                Logger.WriteLine("flat2dxf ConnectToSW basladi. ThisSW type: " + (ThisSW?.GetType().FullName ?? "<null>"));

                _swApp = ThisSW as ISldWorks;
                if (_swApp == null)
                {
                    throw new InvalidCastException("SolidWorks uygulama nesnesi ISldWorks arayuzune donusturulemedi.");
                }

                _addinCookie = Cookie;
                // Hands SolidWorks an IDispatch wrapper of this object together with the cookie,
                // so SolidWorks can call back into this add-in's public methods.
                _swApp.SetAddinCallbackInfo2(
                    0L,
                    new DispatchWrapper(this),
                    _addinCookie);
                Logger.WriteLine("flat2dxf bağlandı. SW Build: " + _swApp.RevisionNumber());

                // Yerelleştirme sistemini başlat
                Localization.LocalizationManager.Initialize(_swApp);
                Licensing.LicenseManager.Initialize();

                CreateTaskPane();
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("ConnectToSW HATA: " + ex.ToString());
                MessageBox.Show("Eklenti yüklenirken hata: " + ex.Message,
                    AddinTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning false tells SolidWorks the add-in failed to load; the cause has
                // already been logged and shown to the user.
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                // The view is deleted before its COM reference is released, so SolidWorks removes
                // the pane while the reference is still valid.
                if (_taskpaneView != null)
                {
                    _taskpaneView.DeleteView();
                    if (Marshal.IsComObject(_taskpaneView))
                        Marshal.ReleaseComObject(_taskpaneView);
                    _taskpaneView = null;
                }
                _taskpaneControl?.Dispose();
                _taskpaneControl = null;

                if (_swApp != null)
                {
                    if (Marshal.IsComObject(_swApp))
                        Marshal.ReleaseComObject(_swApp);
                    _swApp = null;
                }
                // Two collect-and-wait passes let the finalizers of released runtime callable
                // wrappers run, which drops leftover COM references before SolidWorks unloads the
                // add-in.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Logger.WriteLine("flat2dxf disconnect ok.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("DisconnectFromSW HATA: " + ex.ToString());
                return false;
            }
        }

        private void CreateTaskPane()
        {
            try
            {
                string title = Localization.LocalizationManager.T("AddInTitle");

                string iconPath = EnsureTaskPaneIcon();
                Logger.WriteLine("CreateTaskPane: icon=" + iconPath);

                // CreateTaskPane depends on localization already being initialized, because the
                // pane title comes from LocalizationManager.T.
                _taskpaneView = _swApp.CreateTaskpaneView2(iconPath, title);
                if (_taskpaneView == null)
                {
                    Logger.WriteLine("CreateTaskpaneView2 null dondu, CreateTaskpaneView3 fallback deneniyor.");
                    // Fallback that passes no icon list, so only the title is supplied.
                    _taskpaneView = _swApp.CreateTaskpaneView3(null, title);
                }
                if (_taskpaneView == null)
                    throw new InvalidOperationException("SolidWorks TaskPane view olusturamadi.");
                Logger.WriteLine("CreateTaskPane: view olusturuldu.");

                // SolidWorks creates the control from its ProgID, so the control class must be
                // COM-registered; the cast throws if the object is not a TaskPaneUI.
                _taskpaneControl = (TaskPaneUI)_taskpaneView.AddControl("flat2dxf.TaskPaneUI", "");
                if (_taskpaneControl == null)
                    throw new InvalidOperationException("TaskPaneUI eklenemedi. ProgId kayıtlı mı? RegAsm /codebase çalıştırın.");

                _taskpaneControl.Initialize(_swApp);
                Logger.WriteLine("CreateTaskPane: UI initialize edildi.");
            }
            catch (Exception ex)
            {
                Logger.WriteLine("CreateTaskPane HATA: " + ex.ToString());
                MessageBox.Show("TaskPane oluşturulamadı:\n" + ex.Message, AddinTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns an icon path inside the settings folder. An existing file is reused as is, and a
        /// new one is only generated when it is missing.
        /// </summary>
        private static string EnsureTaskPaneIcon()
        {
            Directory.CreateDirectory(AppSettings.FolderPath);
            string iconPath = Path.Combine(AppSettings.FolderPath, "taskpane.bmp");
            if (File.Exists(iconPath))
                return iconPath;

            // A 16x16 bitmap, drawn with a blue fill and a white bold 8-pixel letter.
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(16, 16))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            using (System.Drawing.SolidBrush dark = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(20, 120, 180)))
            using (System.Drawing.SolidBrush white = new System.Drawing.SolidBrush(
                System.Drawing.Color.White))
            using (System.Drawing.Font font = new System.Drawing.Font(
                "Segoe UI", 8f, System.Drawing.FontStyle.Bold,
                System.Drawing.GraphicsUnit.Pixel))
            {
                g.Clear(System.Drawing.Color.White);
                g.FillRectangle(dark, 0, 0, 16, 16);
                // The 5,2 offset places the glyph roughly in the middle of the 16-pixel square.
                g.DrawString("e", font, white, 5f, 2f);
                bmp.Save(iconPath, System.Drawing.Imaging.ImageFormat.Bmp);
            }

            return iconPath;
        }
    }
}

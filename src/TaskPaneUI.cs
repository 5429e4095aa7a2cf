/*
 * Hosts the add-in's task pane: two scrollable pages stacked in the control, with one shown at a
 * time. Each page is built from table rows whose labels and buttons register localization keys.
 * Until Initialize supplies the SOLIDWORKS application, export stops with a connection message.
 * StartExport first checks the folder, the active part or assembly, and the licence. It then saves
 * the pane's choices, creates a time-stamped job folder and runs ExportManager.Export on a worker
 * thread. Progress comes back to the UI thread through Progress, and Cancel signals the run
 * through a shared CancellationTokenSource. The returned result enables the open buttons and feeds
 * the completion summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SheetMetalDxfExporter.Licensing;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Services;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// The task pane SwAddin hosts. The export page takes the report fields, outputs, notch summary
    /// and output root and runs ExportManager on a worker thread; the settings page
    /// (TaskPaneUI.Settings.cs) holds language, licence, drawing template and title block. Texts
    /// are localization keys, applied again on LanguageChanged.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C3E9A71-2B4D-4E8F-9A6B-7D1C2E3F4A5B")]
    [ProgId("flat2dxf.TaskPaneUI")]
    public partial class TaskPaneUI : UserControl
    {
        /// <summary>
        /// Shared by the control and both page holders, so the scrolled area matches the pane.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(246, 248, 251);

        /// <summary>Controls whose Text, and controls whose tooltip, is the translation of a key.</summary>
        private readonly Dictionary<Control, string> _textKeys = new Dictionary<Control, string>();
        private readonly Dictionary<Control, string> _tipKeys = new Dictionary<Control, string>();
        /// <summary>
        /// One ToolTip component serves every control registered in _tipKeys; Dispose releases it.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip();

        private ISldWorks _swApp;
        private Panel _exportHolder, _settingsHolder;
        private TextBox _customer, _project, _note, _logo, _fileName, _root, _log;
        private ComboBox _orientation;
        private CheckBox _images, _excel, _pdf, _csv, _zip, _drw, _autoOpen;
        private Label _notchSummary, _status;
        private ProgressBar _progress;
        private Button _start, _cancel, _openFolder, _openExcel, _openPdf, _openZip;
        /// <summary>
        /// Non-null only while an export runs: it is created just before the worker starts and is
        /// disposed and cleared in StartExport's finally block, so Cancel and ApplyLocalization can
        /// tell whether a run is in progress.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The last completed export; it is null before the first run and while a new run is going,
        /// which keeps the open buttons disabled.
        /// </summary>
        private ExportManager.ExportResult _result;

        public TaskPaneUI()
        {
            Font = new Font("Segoe UI", 9f);
            BackColor = PageBack;
            _exportHolder = Holder(BuildExportPage());
            _settingsHolder = Holder(BuildSettingsPage());
            Controls.Add(_settingsHolder);
            Controls.Add(_exportHolder);
            // Both holders fill the pane; only the export page starts visible.
            _settingsHolder.Visible = false;
            // With no result yet, every open button is disabled, and SetBusy(false) then leaves
            // only Start enabled.
            ShowResults();
            SetBusy(false);
            // Runs after every control is registered; it also fills the notch summary and the
            // licence line.
            ApplyLocalization();
            // LanguageChanged is a static event, so the handler is removed again in Dispose.
            LocalizationManager.LanguageChanged += ApplyLocalization;
        }

        /// <summary>
        /// Stores the application for StartExport and fills the export fields from AppSettings.
        /// </summary>
        public void Initialize(ISldWorks swApp)
        {
            _swApp = swApp;
            LoadChoices();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                LocalizationManager.LanguageChanged -= ApplyLocalization;
                // Signals a running worker to stop; StartExport checks IsDisposed before it
                // touches controls after the await.
                _cts?.Cancel();
                _tips.Dispose();
            }
            base.Dispose(disposing);
        }

        private TableLayoutPanel BuildExportPage()
        {
            TableLayoutPanel page = NewPage();
            var title = new Label { Text = LocalizationManager.T("AddInTitle"), Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            Button settings = Tip(Btn("Settings", (s, e) => ShowSettings(true)), "SettingsHint");
            AddRow(page, null, Row(title, settings), 34);
            _customer = AddRow(page, "Customer", new TextBox());
            _project = AddRow(page, "Project", new TextBox());
            _note = AddRow(page, "Note", new TextBox());
            _logo = new TextBox { ReadOnly = true };
            AddRow(page, "Logo", Pair(_logo, Btn(null, PickLogo, "…")), 30);
            // These fixed strings are also what SaveChoices stores as ReportOrientation.
            _orientation = AddRow(page, "Page", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "Landscape", "Portrait" } });
            _fileName = AddRow(page, "FileName", new TextBox());
            _images = Check("OutputImages");
            // Format checkboxes take a null key and a fixed text, so their captions stay the same
            // in every language.
            _excel = Check(null, "Excel");
            _pdf = Check(null, "PDF");
            _csv = Check(null, "CSV");
            _zip = Check(null, "ZIP");
            _drw = Check(null, "SLDDRW");
            AddRow(page, null, Heading("OutputTypes"));
            // Six checkboxes in three columns give (6 + 3 - 1) / 3 = 2 rows inside the 48-pixel
            // row.
            AddRow(page, null, Row(3, _images, _excel, _pdf, _csv, _zip, _drw), 48);

            AddRow(page, null, Heading("NotchSummary"));
            _notchSummary = AddRow(page, null, new Label(), 40);
            AddRow(page, null, Btn("OpenNotchSettings", OpenNotchSettings));

            AddRow(page, null, Btn("SelectFolder", PickRoot));
            _root = AddRow(page, null, new TextBox { Name = "OutputRoot" });
            _start = Btn("StartExport", StartExport);
            _start.BackColor = Color.FromArgb(30, 77, 139);
            _start.ForeColor = Color.White;
            _start.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            // Signals only the running export's token; with no run, _cts is null and the click
            // does nothing.
            _cancel = Btn("Cancel", (s, e) => _cts?.Cancel());
            AddRow(page, null, Row(_start, _cancel), 34);
            _progress = AddRow(page, null, new ProgressBar(), 22);
            _status = AddRow(page, null, new Label { TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
            _log = AddRow(page, null, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White }, 120);

            // Each open button reads the latest result when it is clicked; Open ignores a null or
            // missing path.
            _openFolder = Tip(Btn("Folder", (s, e) => Open(_result?.OutputFolder)), "OpenFolderTip");
            _openExcel = Tip(Btn(null, (s, e) => Open(_result?.BomPath), "Excel"), "OpenExcelTip");
            _openPdf = Tip(Btn(null, (s, e) => Open(_result?.PdfPath), "PDF"), "OpenPdfTip");
            _openZip = Tip(Btn(null, (s, e) => Open(_result?.ZipPath), "ZIP"), "OpenZipTip");
            AddRow(page, null, Row(_openFolder, _openExcel, _openPdf, _openZip), 32);
            _autoOpen = AddRow(page, null, Check("OpenAfterExport"));
            return page;
        }

        /// <summary>The pane's own choices come from AppSettings; a flag never saved keeps ReportOptions' default.</summary>
        private void LoadChoices()
        {
            // A fresh ReportOptions supplies the defaults for unsaved flags and the file-name
            // template; e.g. GenerateCsv stored as null ticks the box only if ReportOptions turns
            // CSV on by default.
            AppSettings s = AppSettings.Load();
            var defaults = new ReportOptions();
            _customer.Text = s.CustomerName;
            _project.Text = s.ProjectName;
            _note.Text = s.JobNotes;
            _logo.Text = s.LogoPath;
            // Normalized so the stored value can match one of the drop-down list's two items.
            _orientation.SelectedItem = TitleBlockTemplateManager.NormalizeOrientation(s.ReportOrientation);
            _fileName.Text = s.FileNameTemplate ?? defaults.FileNameTemplate;
            _images.Checked = s.GenerateImages ?? defaults.GenerateImages;
            _excel.Checked = s.GenerateExcel ?? defaults.GenerateExcel;
            _pdf.Checked = s.GeneratePdf ?? defaults.GeneratePdf;
            _csv.Checked = s.GenerateCsv ?? defaults.GenerateCsv;
            _zip.Checked = s.GenerateZip ?? defaults.GenerateZip;
            _drw.Checked = s.GenerateDrw ?? defaults.GenerateDrw;
            // Read without a fallback, unlike the output flags above.
            _autoOpen.Checked = s.OpenAfterExport;
            _root.Text = s.OutputRoot;
        }

        /// <summary>
        /// Loads the settings afresh before changing them, so values the notch dialog or the settings
        /// page saved meanwhile are kept.
        /// </summary>
        private AppSettings SaveChoices()
        {
            AppSettings s = AppSettings.Load();
            s.CustomerName = _customer.Text;
            s.ProjectName = _project.Text;
            s.JobNotes = _note.Text;
            s.LogoPath = _logo.Text;
            // Saved as null when nothing is selected.
            s.ReportOrientation = (string)_orientation.SelectedItem;
            s.FileNameTemplate = _fileName.Text;
            s.GenerateImages = _images.Checked;
            s.GenerateExcel = _excel.Checked;
            s.GeneratePdf = _pdf.Checked;
            s.GenerateCsv = _csv.Checked;
            s.GenerateZip = _zip.Checked;
            s.GenerateDrw = _drw.Checked;
            s.OpenAfterExport = _autoOpen.Checked;
            // Only the root is trimmed; the other text fields are saved exactly as typed.
            s.OutputRoot = _root.Text.Trim();
            s.Save();
            // Returned so StartExport builds its options from the same values it just wrote.
            return s;
        }

        private void PickLogo(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Title = LocalizationManager.T("ReportLogoTitle"), Filter = LocalizationManager.T("PngLogoFilter") })
            {
                // Only the box changes; the logo path is saved with the other choices at the next
                // folder pick or export.
                if (dialog.ShowDialog(this) == DialogResult.OK) _logo.Text = dialog.FileName;
            }
        }

        private void PickRoot(object sender, EventArgs e)
        {
            // Starts browsing at the current root; a chosen folder is saved at once, together with
            // all current choices.
            using (var dialog = new FolderBrowserDialog { SelectedPath = _root.Text })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _root.Text = dialog.SelectedPath;
                SaveChoices();
            }
        }

        private void OpenNotchSettings(object sender, EventArgs e)
        {
            using (var form = new NotchSettingsWinFormsDesignForm())
            {
                // The notch dialog saves its own settings; the summary is reread only when the
                // dialog closes with OK.
                if (form.ShowDialog(this) == DialogResult.OK) RefreshNotchSummary();
            }
        }

        /// <summary>A width or depth not set falls back to the legacy single length, as in the notch dialog.</summary>
        private static double NotchWidth(AppSettings s) => s.BendNotchWidthMm > 0 ? s.BendNotchWidthMm : s.BendNotchLengthMm;
        /// <summary>
        /// E.g. a width of 0 with a legacy length of 5 gives 5, and a width of 3 gives 3; depth
        /// follows the same rule.
        /// </summary>
        private static double NotchDepth(AppSettings s) => s.BendNotchDepthMm > 0 ? s.BendNotchDepthMm : s.BendNotchLengthMm;

        private void RefreshNotchSummary()
        {
            AppSettings s = AppSettings.Load();
            // A shape is shown only in NotchedDxf mode, compared without case, and is Triangle
            // when none is stored; in any other mode the shape is shown as a dash.
            string shape = string.Equals(s.DxfOutputMode, "NotchedDxf", StringComparison.OrdinalIgnoreCase) ? (s.BendNotchShape ?? "Triangle") : null;
            // Two lines with numbers to one decimal, e.g. width 4 and depth 2.5 print as 4.0 and
            // 2.5; the shape text joins the keys shape + Notch and shape + NotchDescription, such
            // as TriangleNotch.
            _notchSummary.Text = string.Format("{0} {1:0.0}    {2} {3:0.0}\n{4} {5}",
                LocalizationManager.T("NotchWidth"), NotchWidth(s), LocalizationManager.T("NotchDepth"), NotchDepth(s), LocalizationManager.T("NotchShape"),
                shape == null ? "-" : LocalizationManager.T(shape + "Notch") + " (" + LocalizationManager.T(shape + "NotchDescription") + ")");
        }

        /// <summary>
        /// Root, document and licence are checked first; then a job folder is made under the root
        /// and ExportManager, which is synchronous, runs on a worker thread until done or cancelled.
        /// </summary>
        private async void StartExport(object sender, EventArgs e)
        {
            // Checks run in order: empty root, missing application, no active document, a document
            // that is neither part nor assembly, then the licence; any failure stops with a
            // message before anything is saved.
            string root = _root.Text.Trim();
            ModelDoc2 doc = _swApp?.ActiveDoc as ModelDoc2;
            // Without a document the type is 0, but the null check below stops the run first.
            int type = doc?.GetType() ?? 0;
            if (root.Length == 0) { Say(LocalizationManager.T("TargetFolderEmpty"), MessageBoxIcon.Warning); return; }
            if (_swApp == null) { Say(LocalizationManager.T("NoSwConnection"), MessageBoxIcon.Error); return; }
            if (doc == null) { Say(LocalizationManager.T("NoActiveDoc"), MessageBoxIcon.Warning); return; }
            if (type != (int)swDocumentTypes_e.swDocASSEMBLY && type != (int)swDocumentTypes_e.swDocPART)
            {
                Say(LocalizationManager.T("NotAssembly"), MessageBoxIcon.Warning);
                return;
            }
            // An inactive licence opens the activation dialog once, and the export continues only
            // if the licence is active afterwards.
            if (!LicenseManager.IsActive())
            {
                Say(LocalizationManager.T("NeedActivationMsg"), MessageBoxIcon.Information, "NeedActivationTitle");
                using (var form = new ActivationForm()) form.ShowDialog(this);
                ShowLicenseStatus();
                if (!LicenseManager.IsActive()) return;
            }

            // Choices are saved before the job starts, so they are kept even if the export fails.
            AppSettings s = SaveChoices();
            // The job folder is the document title without its extension, passed through
            // ReportOptions.Safe, then an underscore and the local start time as yyyyMMdd_HHmmss;
            // e.g. Frame.SLDASM gives Frame_ followed by that stamp.
            string job = Path.Combine(root, ReportOptions.Safe(Path.GetFileNameWithoutExtension(doc.GetTitle())) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try
            {
                // CreateDirectory also creates a missing root and does nothing if the folder
                // exists; a failure aborts before the pane turns busy.
                Directory.CreateDirectory(job);
            }
            catch (Exception ex)
            {
                Say(LocalizationManager.T("OutputJobFolderCouldNotBeCreated") + " " + ex.Message, MessageBoxIcon.Error);
                return;
            }

            _log.Clear();
            // Clearing the last result disables the open buttons until this run finishes.
            _result = null;
            ShowResults();
            Log(LocalizationManager.T("OutputRootLog") + ": " + root);
            Log(LocalizationManager.T("OutputJobLog") + ": " + job);
            // Report fields come from the just-saved settings and output flags from the
            // checkboxes, which hold the same values.
            var options = new ReportOptions
            {
                CustomerName = s.CustomerName,
                ProjectName = s.ProjectName,
                JobNotes = s.JobNotes,
                LogoPath = s.LogoPath,
                ReportOrientation = s.ReportOrientation,
                FileNameTemplate = s.FileNameTemplate,
                GenerateImages = _images.Checked,
                GenerateExcel = _excel.Checked,
                GeneratePdf = _pdf.Checked,
                GenerateCsv = _csv.Checked,
                GenerateZip = _zip.Checked,
                GenerateDrw = _drw.Checked,
                DrawingTemplatePath = s.DrawingTemplatePath
            };
            // An empty stored mode keeps the default DXF mode from ReportOptions.
            if (!string.IsNullOrWhiteSpace(s.DxfOutputMode)) options.DxfOutputMode = s.DxfOutputMode;
            // Width and depth use the same fallback that the notch summary shows.
            var manager = new ExportManager(_swApp, NotchWidth(s), NotchDepth(s), s.BendNotchShape, options);
            // Created on the UI thread, so OnProgress runs there even though Export reports from
            // the worker.
            var progress = new Progress<ProgressReport>(OnProgress);
            _cts = new CancellationTokenSource();
            // The token is copied before the worker starts, so the lambda never reads _cts, which
            // the finally block clears.
            CancellationToken token = _cts.Token;
            SetBusy(true);
            try
            {
                // Export runs on a pool thread, and the code after the await resumes on the UI
                // thread.
                ExportManager.ExportResult result = await Task.Run(() => manager.Export(job, progress, token));
                // If the pane was disposed during the run, no control is touched; the finally
                // block still releases _cts.
                if (IsDisposed) return;
                _result = result;
                // The bar is filled to its maximum, whatever step the last report gave.
                _progress.Value = _progress.Maximum;
                // Each output is logged only if its file exists.
                LogPath("BomLabel", result.BomPath);
                LogPath("WorkPackageZip", result.ZipPath);
                LogPath("ErrorReportLabel", result.ErrorReportPath);
                Log(LocalizationManager.T("OutputJobMarked") + ": " + result.OutputFolder);
                ShowResults();
                if (_autoOpen.Checked) Open(result.OutputFolder);
                Say(LocalizationManager.T("CompletedSummary", result.TotalParts, result.SuccessCount, result.FailureCount),
                    MessageBoxIcon.Information, "CompletedTitle");
            }
            catch (OperationCanceledException)
            {
                // A cancelled run leaves _result null, so the open buttons stay disabled.
                Say(LocalizationManager.T("UserCancelled"), MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any other failure is written in full to the log file and shown to the user by
                // its message.
                Logger.WriteLine("TaskPaneUI export: " + ex);
                Say(ex.Message, MessageBoxIcon.Error, "GenericError");
            }
            finally
            {
                // Runs on every path, so the next Start creates a new source and ApplyLocalization
                // may reset the status again.
                _cts.Dispose();
                _cts = null;
                if (!IsDisposed) SetBusy(false);
            }
        }

        /// <summary>
        /// Runs on the UI thread through Progress.
        /// </summary>
        private void OnProgress(ProgressReport report)
        {
            if (IsDisposed) return;
            // A report with TotalSteps of 0 or less leaves the bar as it is.
            if (report.TotalSteps > 0)
            {
                // Maximum is set before Value, so the clamped value always fits; e.g. step 12 of
                // 10 shows 10, and step -1 shows 0.
                _progress.Maximum = report.TotalSteps;
                _progress.Value = Math.Min(Math.Max(report.CurrentStep, 0), report.TotalSteps);
            }
            // A null status or log line leaves that part unchanged.
            if (report.StatusText != null) _status.Text = report.StatusText;
            if (report.LogLine != null) Log(report.LogLine);
        }

        private void SetBusy(bool busy)
        {
            // Start and Cancel are always enabled opposite to each other; going busy resets the
            // bar to empty.
            _start.Enabled = !busy;
            _cancel.Enabled = busy;
            if (busy) _progress.Value = 0;
        }

        private void ShowResults()
        {
            // File.Exists is false for null, and Directory.Exists gets an empty string instead of
            // null, so any missing output disables its button.
            _openFolder.Enabled = Directory.Exists(_result?.OutputFolder ?? "");
            _openExcel.Enabled = File.Exists(_result?.BomPath);
            _openPdf.Enabled = File.Exists(_result?.PdfPath);
            _openZip.Enabled = File.Exists(_result?.ZipPath);
        }

        private void Open(string path)
        {
            // Does nothing for a blank path or one that no longer exists.
            if (string.IsNullOrWhiteSpace(path) || !(File.Exists(path) || Directory.Exists(path))) return;
            try
            {
                // With UseShellExecute, the shell opens documents and folders with their
                // associated program instead of starting them as programs; a failure is only
                // logged.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLine("TaskPaneUI open " + path + ": " + ex.Message);
                Log(path + ": " + ex.Message);
            }
        }

        private void LogPath(string key, string path)
        {
            // Outputs that were not written, including null paths, are skipped silently.
            if (File.Exists(path)) Log(LocalizationManager.T(key) + ": " + path);
        }

        private void Log(string line)
        {
            _log.AppendText(line + Environment.NewLine);
        }

        /// <summary>The pane's one way to tell the user something: the status line, the log and a message box.</summary>
        private void Say(string text, MessageBoxIcon icon, string titleKey = "AddInTitle")
        {
            _status.Text = text;
            Log(text);
            // The box is modal, so the caller continues only after the user closes it.
            MessageBox.Show(this, text, LocalizationManager.T(titleKey), MessageBoxButtons.OK, icon);
        }

        private void ApplyLocalization()
        {
            // Only controls passed through Keyed or Tip follow a language change.
            foreach (KeyValuePair<Control, string> pair in _textKeys) pair.Key.Text = LocalizationManager.T(pair.Value);
            foreach (KeyValuePair<Control, string> pair in _tipKeys) _tips.SetToolTip(pair.Key, LocalizationManager.T(pair.Value));
            // Reset to Ready only while no export runs, so a live status is not overwritten.
            if (_cts == null) _status.Text = LocalizationManager.T("Ready");
            RefreshNotchSummary();
            ShowLicenseStatus();
        }

        private T Keyed<T>(T control, string key) where T : Control
        {
            // A null key leaves the control's fixed text alone; calling again for the same control
            // replaces its key.
            if (key != null) _textKeys[control] = key;
            return control;
        }

        private T Tip<T>(T control, string key) where T : Control
        {
            // Unlike Keyed, a key is always stored, so callers pass a real key.
            _tipKeys[control] = key;
            return control;
        }

        private Label Heading(string key)
        {
            return Keyed(new Label { Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft }, key);
        }

        private Button Btn(string key, EventHandler click, string text = null)
        {
            // Text is the fixed caption for keyless buttons; for a keyed button, ApplyLocalization
            // replaces it with the translation.
            var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(15, 23, 42), AutoEllipsis = true, Margin = new Padding(2, 1, 2, 1) };
            button.FlatAppearance.BorderColor = Color.FromArgb(159, 179, 200);
            button.Click += click;
            return Keyed(button, key);
        }

        private CheckBox Check(string key, string text = null)
        {
            return Keyed(new CheckBox { Text = text, AutoEllipsis = true }, key);
        }

        private static Panel Holder(TableLayoutPanel page)
        {
            // AutoScroll on the holder and AutoSize on the top-docked page let the page grow with
            // its rows and scroll when the pane is short.
            var holder = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PageBack };
            holder.Controls.Add(page);
            return holder;
        }

        private static TableLayoutPanel NewPage()
        {
            var page = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8, 6, 8, 8) };
            // Column 0 is a fixed 112-pixel label column, and column 1 takes the rest.
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return page;
        }

        /// <summary>Adds a row of the given height: a key's label and the control, or the control across both columns.</summary>
        private T AddRow<T>(TableLayoutPanel page, string labelKey, T control, int height = 28) where T : Control
        {
            // RowCount++ yields the old count, which is the new row's index; on an empty page the
            // first row is 0.
            int row = page.RowCount++;
            // One style is added per row, so each height lines up with its row index.
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 2, 3, 2);
            if (labelKey != null)
                page.Controls.Add(Keyed(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, labelKey), 0, row);
            page.Controls.Add(control, labelKey == null ? 0 : 1, row);
            // Without a label, the control starts in column 0 and spans both columns.
            if (labelKey == null) page.SetColumnSpan(control, 2);
            return control;
        }

        private static TableLayoutPanel Row(params Control[] controls) => Row(controls.Length, controls);

        /// <summary>Equal columns, filled left to right and then row by row.</summary>
        private static TableLayoutPanel Row(int columns, params Control[] controls)
        {
            // Rows are the count divided by columns, rounded up: 7 controls in 3 columns give (7 +
            // 2) / 3 = 3 rows.
            var row = new TableLayoutPanel { ColumnCount = columns, RowCount = (controls.Length + columns - 1) / columns, Margin = new Padding(0) };
            for (int i = 0; i < columns; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int i = 0; i < row.RowCount; i++) row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / row.RowCount));
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].Dock = DockStyle.Fill;
                // Control i goes to column i mod columns and row i div columns; e.g. i = 4 in 3
                // columns lands at column 1, row 1.
                row.Controls.Add(controls[i], i % columns, i / columns);
            }
            return row;
        }

        /// <summary>A field that fills the row with a narrow button at its right.</summary>
        private static TableLayoutPanel Pair(Control field, Button button)
        {
            TableLayoutPanel row = Row(field, button);
            // Row made two equal columns; these replacements give the button a 40-pixel column and
            // the field the rest.
            row.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 100);
            row.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, 40);
            return row;
        }
    }
}

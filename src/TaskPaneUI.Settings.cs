/*
 * Builds and drives the pane's settings page: a language list that saves a user preference, a
 * licence line with an activation dialog, a read-only drawing-template path, a title-block editor
 * and an About box. Each time the page is shown, its controls are filled fresh from AppSettings.
 * Every write first loads the settings, changes them and then saves, so values saved elsewhere are
 * kept. Title-block fields are edited in a PropertyGrid, and each edit is kept as a draft. Named
 * templates are JSON files under TitleBlockTemplateManager.FolderPath: they are listed by name,
 * loaded on selection, saved under the typed name, and applied into AppSettings for the next
 * export.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SheetMetalDxfExporter.Licensing;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// The settings page: language, licence status and activation, the drawing template, the
    /// title-block fields with their named templates, and About.
    /// </summary>
    public partial class TaskPaneUI
    {
        /// <summary>
        /// Shared by every title-block handler below for the draft, the named template files and
        /// the mapping to and from AppSettings.
        /// </summary>
        private readonly TitleBlockTemplateManager _titleBlocks = new TitleBlockTemplateManager();
        private ComboBox _language, _titleBlockNames;
        private Label _licence;
        private TextBox _template;
        /// <summary>
        /// The save, draft and apply handlers all cast its SelectedObject to TitleBlockFields.
        /// </summary>
        private PropertyGrid _titleBlock;

        private TableLayoutPanel BuildSettingsPage()
        {
            TableLayoutPanel page = NewPage();
            // Row splits its controls into equal columns, so the empty label keeps Back to half
            // the width.
            AddRow(page, null, Row(Btn("Back", (s, e) => ShowSettings(false)), new Label()), 32);
            _language = AddRow(page, "Language", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            _language.Items.AddRange(LocalizationManager.SupportedLanguages);
            // Only a user's committed choice raises this event, so filling SelectedItem in
            // ShowSettings never rewrites the stored preference.
            _language.SelectionChangeCommitted += (s, e) =>
                LocalizationManager.SetUserPreference(((LanguageInfo)_language.SelectedItem).Code, _swApp);
            _licence = AddRow(page, "LicenseStatus", new Label { TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true });
            AddRow(page, null, Btn("Activate", Activate));
            _template = new TextBox { ReadOnly = true };
            AddRow(page, null, Heading("DrawingTemplate"));
            // The path box is read-only, so the template changes only through the … button or
            // through Apply, which shows whatever path the applied title block left in
            // AppSettings.
            AddRow(page, null, Pair(_template, Btn(null, PickTemplate, "…")), 30);

            // An editable box rather than a drop-down list: its typed Text is the name that Save
            // writes under.
            _titleBlockNames = new ComboBox();
            _titleBlockNames.SelectionChangeCommitted += LoadTitleBlock;
            AddRow(page, null, Row(_titleBlockNames, Btn("Save", SaveTitleBlock), Btn("Apply", ApplyTitleBlock)), 30);
            _titleBlock = AddRow(page, null, new PropertyGrid { ToolbarVisible = false, HelpVisible = false }, 320);
            // Every edit is kept as the draft, which the template list offers again as "draft".
            _titleBlock.PropertyValueChanged += (s, e) => _titleBlocks.SaveDraft((TitleBlockFields)_titleBlock.SelectedObject);
            AddRow(page, null, Btn("About", (s, e) => MessageBox.Show(this,
                LocalizationManager.T("AddInTitle") + " " + typeof(TaskPaneUI).Assembly.GetName().Version,
                LocalizationManager.T("About"), MessageBoxButtons.OK, MessageBoxIcon.Information)));
            return page;
        }

        private void ShowSettings(bool show)
        {
            if (show)
            {
                AppSettings s = AppSettings.Load();
                // FirstOrDefault gives null when the stored preference matches no supported code,
                // which leaves the list with no selection.
                _language.SelectedItem = LocalizationManager.SupportedLanguages.FirstOrDefault(l => l.Code == LocalizationManager.UserPreference);
                _template.Text = s.DrawingTemplatePath;
                // The grid starts from the title-block values held in AppSettings, not from the
                // draft or a named template.
                _titleBlock.SelectedObject = _titleBlocks.FromSettings(s);
                ListTitleBlocks();
            }
            _settingsHolder.Visible = show;
            _exportHolder.Visible = !show;
        }

        private void ShowLicenseStatus()
        {
            LicenseStatus status = LicenseManager.Status;
            // Valid shows the expiry date in local time, Trial shows the days left, Expired has
            // its own text, and any other status shows the invalid text.
            _licence.Text = status == LicenseStatus.Valid ? LocalizationManager.T("LicenseValid", LicenseManager.ExpiresAt?.ToLocalTime().ToShortDateString())
                : status == LicenseStatus.Trial ? LocalizationManager.T("LicenseTrial", LicenseManager.DaysLeft)
                : LocalizationManager.T(status == LicenseStatus.Expired ? "LicenseExpired" : "LicenseInvalid");
        }

        private void Activate(object sender, EventArgs e)
        {
            using (var form = new ActivationForm()) form.ShowDialog(this);
            // Refreshed after the dialog closes, whatever it returned, since activation may have
            // changed the status.
            ShowLicenseStatus();
        }

        private void PickTemplate(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog
            {
                Title = LocalizationManager.T("SelectDrawingTemplate"),
                Filter = LocalizationManager.T("DrawingTemplateFilter"),
                InitialDirectory = SolidWorksDrawingExporter.GetPreferredTemplateDirectory()
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A file that fails the template check is refused with a warning, and nothing is
                // saved.
                if (!SolidWorksDrawingExporter.IsValidTemplatePath(dialog.FileName))
                {
                    Say(LocalizationManager.T("DrawingTemplateMissing"), MessageBoxIcon.Warning);
                    return;
                }
                AppSettings s = AppSettings.Load();
                s.DrawingTemplatePath = dialog.FileName;
                s.Save();
                _template.Text = dialog.FileName;
            }
        }

        private void ListTitleBlocks()
        {
            _titleBlockNames.Items.Clear();
            // With no template folder the list stays empty; otherwise each file name without its
            // extension becomes an entry, e.g. Shop.json lists as Shop.
            if (Directory.Exists(TitleBlockTemplateManager.FolderPath))
                _titleBlockNames.Items.AddRange(Directory.GetFiles(TitleBlockTemplateManager.FolderPath, "*.json").Select(Path.GetFileNameWithoutExtension).ToArray());
        }

        private void LoadTitleBlock(object sender, EventArgs e)
        {
            try
            {
                // A load failure is reported as an error, and the grid keeps the object it had.
                _titleBlock.SelectedObject = _titleBlocks.LoadTemplate(_titleBlocks.BuildTemplatePath((string)_titleBlockNames.SelectedItem));
            }
            catch (Exception ex)
            {
                Say(ex.Message, MessageBoxIcon.Error, "GenericError");
            }
        }

        private void SaveTitleBlock(object sender, EventArgs e)
        {
            // Saves under the typed or selected name, then relists so a new name appears at once.
            _titleBlocks.SaveTemplate((TitleBlockFields)_titleBlock.SelectedObject, _titleBlockNames.Text);
            ListTitleBlocks();
        }

        /// <summary>The fields go into AppSettings, where the next export's drawings read them.</summary>
        private void ApplyTitleBlock(object sender, EventArgs e)
        {
            AppSettings s = AppSettings.Load();
            _titleBlocks.ApplyToSettings((TitleBlockFields)_titleBlock.SelectedObject, s);
            s.Save();
            // Applying can change the template path and the report orientation, so the template
            // box here and the orientation list on the export page are reread from the saved
            // settings.
            _template.Text = s.DrawingTemplatePath;
            _orientation.SelectedItem = s.ReportOrientation;
        }
    }
}

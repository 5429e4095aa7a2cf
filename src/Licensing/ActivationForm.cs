/*
 * Builds and runs a fixed-size license activation dialog entirely in code, plus a second modal
 * dialog for pasting a license offline. Each label and button gets an English fallback text and a
 * string Tag holding a localization key. ApplyLocalization then walks the whole control tree and
 * replaces the text of every tagged control with LocalizationManager.T(key). It runs once at
 * construction and again on each LanguageChanged event until Dispose unsubscribes. Activating
 * online or importing offline closes the dialog with DialogResult.OK only when LicenseManager
 * reports success. The Buy button is shown only when the purchase URL from the environment parses
 * as an absolute http or https address.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SheetMetalDxfExporter.Localization;

namespace SheetMetalDxfExporter.Licensing
{
    /// <summary>
    /// License activation dialog.
    ///
    /// The user enters the license key and the email address, then activates it. The machine ID
    /// can be copied, a license can be imported offline, and a "Buy Online" button opens the
    /// purchase page when a purchase URL is configured.
    /// </summary>
    public sealed class ActivationForm : Form
    {
        /// <summary>
        /// These controls are created in BuildUi and kept as fields because the click handlers,
        /// ActivateClick and ApplyLocalization reach them after construction.
        /// </summary>
        private TextBox _txtKey;
        private TextBox _txtEmail;
        private TextBox _txtMachineId;
        private Button _btnActivate;
        private Button _btnCopyId;
        private Button _btnBuy;
        private Button _btnOffline;
        private Button _btnClose;
        private Label _lblStatus;

        /// <summary>
        /// Read once when the type is initialized, so changing the environment variable later has
        /// no effect. A missing variable becomes an empty string, which IsPurchaseUrlConfigured
        /// reports as not configured.
        /// </summary>
        private static readonly string PurchaseUrl = Environment.GetEnvironmentVariable("FLAT2DXF_PURCHASE_URL") ?? string.Empty;

        public ActivationForm()
        {
            // BuildUi must run before ApplyLocalization, because localization walks the controls
            // BuildUi creates; reversing them would leave every control with its English fallback
            // text.
            BuildUi();
            ApplyLocalization();
            // The static event holds a reference to this form until Dispose removes the handler.
            LocalizationManager.LanguageChanged += ApplyLocalization;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Without this removal, the static event would keep a disposed form reachable and
                // would call ApplyLocalization on it at the next language change.
                LocalizationManager.LanguageChanged -= ApplyLocalization;
            }
            base.Dispose(disposing);
        }

        private void BuildUi()
        {
            Text = "Activation";
            ClientSize = new Size(560, 390);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(246, 248, 251);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(18, 16, 18, 12),
                BackColor = Color.FromArgb(246, 248, 251)
            };
            // Rows in order: key, email, machine ID, status, action buttons, an empty filler and
            // the Close row. The absolute rows total 288 px and the vertical padding adds 28, so
            // the 100 % filler absorbs about 390 − 316 = 74 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            Controls.Add(root);

            // Activation key field
            _txtKey = new TextBox
            {
                Dock = DockStyle.Fill,
                CharacterCasing = CharacterCasing.Upper,
                Font = new Font("Consolas", 9.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            // StyleInputBox turns AutoSize off so the fixed 24 px height holds; the field's second
            // row is also 24 px.
            StyleInputBox(_txtKey);
            // The fallback "Activation Key:" stays visible only until ApplyLocalization replaces
            // it through the "ActivationKey" tag.
            root.Controls.Add(CreateField("Activation Key:", "ActivationKey", _txtKey), 0, 0);

            // Email field
            _txtEmail = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle
            };
            StyleInputBox(_txtEmail);
            root.Controls.Add(CreateField("Email:", "ActivationEmail", _txtEmail), 0, 1);

            // Hardware ID (read-only display, with copy).
            _txtMachineId = new TextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Text = HardwareFingerprint.Get(),
                Font = new Font("Consolas", 9.5f),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            StyleInputBox(_txtMachineId);
            // The right margin of 8 px separates the box from the Copy button, which sits in the
            // fixed 118 px column that CreateMachineIdField builds.
            _txtMachineId.Margin = new Padding(0, 0, 8, 0);
            _btnCopyId = new Button
            {
                Text = "Copy",
                Tag = "CopyToClipboard",
                Dock = DockStyle.Fill,
                AutoEllipsis = true
            };
            StyleCompactSecondaryButton(_btnCopyId);
            // The temporary "OK" text is not a tag key, so the restore below uses the localized
            // "CopyToClipboard" string rather than the English fallback.
            _btnCopyId.Click += (s, e) =>
            {
                Clipboard.SetText(_txtMachineId.Text);
                _btnCopyId.Text = "OK";
                // Tiny delegate to revert the label after 800ms (best-effort, ignore if disposed).
                Task.Delay(800).ContinueWith(_ =>
                {
                    // The continuation runs on a thread-pool thread, so the text change is
                    // marshalled back to the UI thread with BeginInvoke, which needs a live window
                    // handle.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => _btnCopyId.Text = LocalizationManager.T("CopyToClipboard")));
                });
            };
            root.Controls.Add(CreateMachineIdField(), 0, 2);

            // Status label
            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(71, 85, 105),
                BackColor = Color.FromArgb(248, 251, 255),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10, 0, 10, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 2, 0, 6)
            };
            root.Controls.Add(_lblStatus, 0, 3);

            // Bottom action row
            _btnActivate = new Button
            {
                Text = "Activate",
                Tag = "ActivateButton",
                Dock = DockStyle.Fill,
                AutoEllipsis = true
            };
            StylePrimaryButton(_btnActivate);
            // Errors inside ActivateClick surface through this async void lambda, not through the
            // caller of Click.
            _btnActivate.Click += async (s, e) => await ActivateClick();

            _btnBuy = new Button
            {
                Text = "Buy Online",
                Tag = "BuyOnline",
                Dock = DockStyle.Fill,
                AutoEllipsis = true
            };
            StyleSecondaryButton(_btnBuy);
            _btnBuy.Click += (s, e) =>
            {
                try
                {
                    // The URL is checked again at click time, even though ApplyLocalization
                    // already hides the button when the URL is not configured.
                    if (!IsPurchaseUrlConfigured())
                    {
                        MessageBox.Show("Purchase link is not configured for this build.",
                            "Flat2DXF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Any exception from Process.Start is only logged, and the user sees no
                    // message.
                    Process.Start(PurchaseUrl);
                }
                catch (Exception ex) { Logger.WriteLine(ex.Message); }
            };

            _btnOffline = new Button
            {
                Text = "Offline...",
                Tag = "OfflineActivation",
                Dock = DockStyle.Fill,
                AutoEllipsis = true
            };
            StyleSecondaryButton(_btnOffline);
            _btnOffline.Click += (s, e) => OfflineActivation();

            root.Controls.Add(CreateActionRow(), 0, 4);

            // DialogResult.Cancel lets this button close the modal dialog without a Click handler.
            _btnClose = new Button
            {
                Text = "Close",
                Tag = "Close",
                Dock = DockStyle.Right,
                Width = 96,
                AutoEllipsis = true,
                DialogResult = DialogResult.Cancel
            };
            StyleSecondaryButton(_btnClose);
            _btnClose.Margin = new Padding(0, 2, 0, 2);
            _btnClose.Height = 30;
            var bottomRow = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(246, 248, 251) };
            bottomRow.Controls.Add(_btnClose);
            root.Controls.Add(bottomRow, 0, 6);

            // Esc triggers Close and Enter triggers Activate, including while focus is in the
            // email box.
            CancelButton = _btnClose;
            AcceptButton = _btnActivate;
        }

        /// <summary>
        /// The label row (20 px) and the box row (24 px) total 44 px, which matches the 48 px root
        /// row minus the wrapper's 4 px bottom margin.
        /// </summary>
        private Control CreateField(string fallbackText, string tag, TextBox textBox)
        {
            var wrapper = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 4),
                BackColor = Color.FromArgb(246, 248, 251),
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 20),
                    new RowStyle(SizeType.Absolute, 24)
                }
            };
            var label = new Label
            {
                Text = fallbackText,
                Tag = tag,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular)
            };
            wrapper.Controls.Add(label, 0, 0);
            wrapper.Controls.Add(textBox, 0, 1);
            return wrapper;
        }

        /// <summary>
        /// The label row (20 px) and the box row (30 px) total 50 px inside the 62 px root row,
        /// which leaves 6 px after the 6 px margin. The text box and the Copy button must already
        /// exist, so this runs after both are created in BuildUi.
        /// </summary>
        private Control CreateMachineIdField()
        {
            var wrapper = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.FromArgb(246, 248, 251),
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 20),
                    new RowStyle(SizeType.Absolute, 30)
                }
            };
            var label = new Label
            {
                Text = "Machine ID:",
                Tag = "MachineId",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular)
            };
            var inputRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(246, 248, 251)
            };
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            inputRow.Controls.Add(_txtMachineId, 0, 0);
            inputRow.Controls.Add(_btnCopyId, 1, 0);

            wrapper.Controls.Add(label, 0, 0);
            wrapper.Controls.Add(inputRow, 0, 1);
            return wrapper;
        }

        /// <summary>
        /// The three columns split the width 30/32/38 %. Each button's 8 px right margin spaces the
        /// buttons apart, and the three buttons must exist before this is called.
        /// </summary>
        private Control CreateActionRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.FromArgb(246, 248, 251),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 30),
                    new ColumnStyle(SizeType.Percent, 32),
                    new ColumnStyle(SizeType.Percent, 38)
                },
                Controls =
                {
                    { _btnActivate, 0, 0 },
                    { _btnBuy, 1, 0 },
                    { _btnOffline, 2, 0 }
                }
            };
            return row;
        }

        private static void StylePrimaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(30, 77, 139);
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI", 8.7f, FontStyle.Bold);
            button.Margin = new Padding(0, 4, 8, 6);
            button.Height = 34;
        }

        private static void StyleInputBox(TextBox textBox)
        {
            textBox.AutoSize = false;
            textBox.Height = 24;
            textBox.Margin = new Padding(0);
            textBox.ForeColor = Color.FromArgb(15, 23, 42);
            textBox.BackColor = Color.White;
        }

        private static void StyleCompactSecondaryButton(Button button)
        {
            // The base secondary style is applied first, and the font, margin and height below
            // then override it; calling these in the other order would undo the compact sizing.
            StyleSecondaryButton(button);
            button.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            button.Margin = new Padding(0);
            button.Height = 24;
        }

        private static void StyleSecondaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(159, 179, 200);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 246, 255);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(219, 234, 254);
            button.BackColor = Color.White;
            button.ForeColor = Color.FromArgb(15, 23, 42);
            button.Font = new Font("Segoe UI", 8.4f, FontStyle.Regular);
            button.Margin = new Padding(0, 4, 8, 6);
            button.Height = 34;
        }

        private async Task ActivateClick()
        {
            // Disabling the button keeps Enter or a second click from starting another activation
            // while the call is pending. The button is turned back on only in the failure branch.
            _btnActivate.Enabled = false;
            // The neutral colours are reset at every attempt, so a red failure state from a
            // previous try does not remain during the new call.
            _lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            _lblStatus.BackColor = Color.FromArgb(248, 251, 255);
            _lblStatus.Text = "...";

            // The key arrives already in upper case because of the box's CharacterCasing setting,
            // and both values are passed exactly as typed, with no trimming.
            var (ok, message) = await LicenseManager.ActivateAsync(_txtKey.Text, _txtEmail.Text);
            if (ok)
            {
                _lblStatus.ForeColor = Color.FromArgb(21, 128, 61);
                _lblStatus.BackColor = Color.FromArgb(240, 253, 244);
                _lblStatus.Text = LocalizationManager.T("ActivationSuccess");
                // The 900 ms pause keeps the success message visible before the dialog closes with
                // OK.
                await Task.Delay(900);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
                _lblStatus.BackColor = Color.FromArgb(254, 242, 242);
                // A null failure message is shown as "?" in the formatted "ActivationFailed"
                // string.
                _lblStatus.Text = LocalizationManager.T("ActivationFailed", message ?? "?");
                _btnActivate.Enabled = true;
            }
        }

        private void OfflineActivation()
        {
            // The using declaration disposes the import dialog when this method returns, whatever
            // its result.
            using var dlg = new OfflineImportForm();
            // Both conditions are required: the import dialog must report OK, and LicenseManager
            // must also consider the license active afterwards. Otherwise this dialog stays open.
            if (dlg.ShowDialog(this) == DialogResult.OK && LicenseManager.IsActive())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void ApplyLocalization()
        {
            try
            {
                // The window title is always taken from "NeedActivationTitle", whatever language
                // is active.
                Text = LocalizationManager.T("NeedActivationTitle");

                // Walk every Label/Button/field and apply the translated text where a key was set in the Tag.
                foreach (var c in GetAllControls(this))
                {
                    // Controls whose Tag is not a non-empty string, such as the text boxes and
                    // layout panels, keep their current text.
                    if (c is not Control ctrl) continue;
                    if (ctrl.Tag is not string key || string.IsNullOrEmpty(key)) continue;
                    ctrl.Text = LocalizationManager.T(key);
                }

                // Visibility is recomputed on every language change, but its result cannot change,
                // because PurchaseUrl is fixed after type initialization.
                if (_btnBuy != null)
                {
                    var configured = IsPurchaseUrlConfigured();
                    _btnBuy.Enabled = configured;
                    _btnBuy.Visible = configured;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the pass part-way, so some controls can keep texts from the
                // previous language. The exception is only logged.
                Logger.WriteLine("ActivationForm.ApplyLocalization: " + ex.Message);
            }
        }

        private static bool IsPurchaseUrlConfigured()
        {
            // Empty or whitespace-only values fail here before parsing.
            if (string.IsNullOrWhiteSpace(PurchaseUrl))
                return false;

            // Only absolute URIs with an http or https scheme pass; a relative path or an ftp
            // address returns false.
            return Uri.TryCreate(PurchaseUrl, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// Walks the control tree depth-first and yields each parent before its children. It covers
        /// only what is reachable through Controls collections, so nested layout panels and their
        /// fields are included.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> GetAllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var child in GetAllControls(c)) yield return child;
            }
        }
    }

    /// <summary>
    /// Offline activation: the user pastes the license text here and it is imported.
    /// </summary>
    internal sealed class OfflineImportForm : Form
    {
        public OfflineImportForm()
        {
            // The title is translated once here, and this dialog does not subscribe to
            // LanguageChanged.
            Text = LocalizationManager.T("OfflineActivation");
            ClientSize = new Size(560, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(246, 248, 251);

            // The text box is added to the panel before the button, so it sits at the front of the
            // z-order and fills whatever space the bottom-docked button leaves.
            var txt = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 8)
            };
            var btnImport = new Button
            {
                Text = LocalizationManager.T("Save"),
                Dock = DockStyle.Bottom,
                Height = 36,
                BackColor = Color.FromArgb(30, 77, 139),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnImport.FlatAppearance.BorderSize = 0;
            btnImport.Click += (s, e) =>
            {
                // On success the dialog closes with OK, and ActivationForm then checks
                // LicenseManager.IsActive as well. On failure the dialog stays open so the pasted
                // text can be corrected.
                var (ok, msg) = LicenseManager.ImportLicense(txt.Text);
                if (ok)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // The message box shows the raw message as its body and the formatted
                    // "ActivationFailed" text as its caption. A null message falls back to
                    // "Invalid license." in both places.
                    MessageBox.Show(msg ?? "Invalid license.", LocalizationManager.T("ActivationFailed", msg ?? "Invalid license."),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Color.FromArgb(246, 248, 251) };
            holder.Controls.Add(txt);
            holder.Controls.Add(btnImport);
            Controls.Add(holder);
        }
    }
}

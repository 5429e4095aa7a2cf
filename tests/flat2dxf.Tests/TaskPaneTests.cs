/*
 * Drives the task pane through three presses of the start button on StandInApp: with no output
 * root, on a fresh trial, and after the trial has expired. The test deletes the licence and trial
 * files and clears OutputRoot in the saved AppSettings, so it changes state on disk. A WinForms
 * timer closes every form except the main window every 50 ms and records it; this lets modal
 * dialogs return, so PerformClick does not block. After the second press, the test pumps messages
 * until the start button is enabled again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SheetMetalDxfExporter;
using SheetMetalDxfExporter.Licensing;
using SheetMetalDxfExporter.Localization;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class TaskPaneTests
    {
        /// <summary>
        /// Flattens the control tree depth-first, without the parent itself, so nested buttons and
        /// labels can be found by text.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void StartExportAsksForARootRunsOnTheTrialAndStopsAtTheLicenceOnceTheTrialIsOver()
        {
            // A new user: no licence, no trial yet, no output root; the host starts the add-in on the sample.
            File.Delete(LicenseManager.LicensePath);
            File.Delete(LicenseManager.TrialPath);
            AppSettings settings = AppSettings.Load();
            settings.OutputRoot = null;
            settings.Save();
            var app = new StandInApp();
            var addin = Program.Load(app, typeof(SwAddin).Assembly, HostTests.SampleAssembly);
            // The pane is the control of the only task pane view the add-in registered.
            var pane = (TaskPaneUI)app.TaskpaneViews.Single().Control;
            var dialogs = new List<Form>();
            using (Form window = Program.CreateWindow(app, addin))
            using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Every message box or dialog the pane opens is noted and closed, as a user's OK would.
                closer.Tick += delegate
                {
                    // ToArray takes a snapshot, because closing a form changes OpenForms while it
                    // is being enumerated.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != window).ToArray())
                    {
                        dialogs.Add(open);
                        open.Close();
                    }
                };
                closer.Start();
                window.Show();
                Button start = All(pane).OfType<Button>().Single(b => b.Text == LocalizationManager.T("StartExport"));
                // The label is found by its initial Ready text and kept as a reference, so later
                // reads see the status the pane sets.
                Label status = All(pane).OfType<Label>().Single(l => l.Text == LocalizationManager.T("Ready"));

                start.PerformClick();
                // With no output root, the first click only sets the empty-folder status.
                Assert.Equal(LocalizationManager.T("TargetFolderEmpty"), status.Text);

                string root = DxfRulesTests.TempFolder();
                pane.Controls.Find("OutputRoot", true).Single().Text = root;
                start.PerformClick();
                // Waits at most 6000 × 10 ms, about a minute, for the export to finish and
                // re-enable the button.
                for (int i = 0; i < 6000 && !start.Enabled; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // A successful run leaves exactly one job folder under the root.
                string job = Directory.GetDirectories(root).Single();
                // The summary is formatted with 3, 3, 0, which matches the three DXFs counted
                // outside _preview below.
                Assert.Equal(LocalizationManager.T("CompletedSummary", 3, 3, 0), status.Text);
                Assert.Contains(dialogs, d => d.Text == LocalizationManager.T("CompletedTitle"));
                Assert.Equal(3, Directory.GetFiles(job, "*.dxf", SearchOption.AllDirectories).Count(f => !f.Contains("_preview")));
                Assert.True(File.Exists(Path.Combine(job, LocalizationManager.T("WorkPackageFileName"))));
                Assert.True(All(pane).OfType<Button>().Single(b => b.Text == "ZIP").Enabled);

                // Fifteen days on the trial is over: the gate stops the export at the activation dialog.
                File.WriteAllText(LicenseManager.TrialPath, DateTime.UtcNow.AddDays(-15).ToString("o"));
                // Initialize runs again so LicenseManager reads the backdated trial file.
                LicenseManager.Initialize();
                start.PerformClick();
                Assert.Equal(LocalizationManager.T("NeedActivationMsg"), status.Text);
                Assert.Contains(dialogs, d => d is ActivationForm);
                // The blocked export creates no second job folder.
                Assert.Single(Directory.GetDirectories(root));
                window.Close();
            }
        }
    }
}

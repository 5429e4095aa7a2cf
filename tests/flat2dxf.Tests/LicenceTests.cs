/*
 * Tests LicenseManager and ActivationForm against the real licence and trial file paths and a
 * local activation server. Status, DaysLeft and IsActive are static, read after Initialize, so
 * each trial test starts with StartFreshTrial, which deletes both files and re-initialises. The
 * trial test also ends with a fresh trial so later tests do not see it expired. The activation
 * test points the activation URL variable at a free loopback port and clears it in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SheetMetalDxfExporter.Licensing;
using SheetMetalDxfExporter.Localization;
using Xunit;

namespace Flat2Dxf.Tests
{
    /// <summary>
    /// No private key exists, so no licence can be signed here: a licence bound to another
    /// machine or past its expiry is refused at the signature step, before those checks.
    /// </summary>
    public class LicenceTests
    {
        private static int FreeLoopbackPort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void StartFreshTrial()
        {
            File.Delete(LicenseManager.LicensePath);
            File.Delete(LicenseManager.TrialPath);
            LicenseManager.Initialize();
        }

        private static object Field(object owner, string name)
        {
            // Reads a private instance field; here it is used to reach the form's controls.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void ActivationDialogShowsTheStandInServersRefusal()
        {
            int port = FreeLoopbackPort();
            HttpListener server = LicenseServerStandIn.Program.Start(port);
            try
            {
                Environment.SetEnvironmentVariable(LicenseManager.ActivationUrlVariable, "http://127.0.0.1:" + port + "/activate-license");
                using (var form = new ActivationForm())
                {
                    // The shown machine ID must be eight groups of four upper-case hex digits and
                    // equal HardwareFingerprint.Get().
                    string machineId = ((TextBox)Field(form, "_txtMachineId")).Text;
                    Assert.Matches("^([0-9A-F]{4}-){7}[0-9A-F]{4}$", machineId);
                    Assert.Equal(HardwareFingerprint.Get(), machineId);

                    ((TextBox)Field(form, "_txtKey")).Text = "ABCD-1234-MADE-UP";
                    // ActivateClick returns its Task, and the invoke runs it up to its first
                    // await.
                    var click = (Task)typeof(ActivationForm).GetMethod("ActivateClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    // The click's continuation runs on the form's thread, so its messages are pumped here.
                    for (int i = 0; i < 1000 && !click.IsCompleted; i++)
                    {
                        // At most 1000 rounds of 10 ms, about ten seconds, before the status is
                        // checked either way.
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    // For the unknown key, the status label must show the localised
                    // ActivationFailed text.
                    Assert.Equal(LocalizationManager.T("ActivationFailed", "Unknown licence key"), ((Label)Field(form, "_lblStatus")).Text);
                }

                // Nothing listens on the server's port once it is closed: a failure, not a throw.
                server.Close();
                // .Result blocks until the call ends; the call must return false with a message
                // instead of throwing.
                var (ok, message) = LicenseManager.ActivateAsync("ABCD", "a@example.com").Result;
                Assert.False(ok);
                Assert.False(string.IsNullOrWhiteSpace(message));
            }
            finally
            {
                // Clearing the variable keeps the local URL from reaching later tests.
                Environment.SetEnvironmentVariable(LicenseManager.ActivationUrlVariable, null);
                server.Close();
            }
        }

        [Fact]
        public void TrialStartsOnFirstRunRunsFourteenDaysThenExpires()
        {
            StartFreshTrial();
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
            Assert.Equal(LicenseManager.TrialDays, LicenseManager.DaysLeft);
            Assert.True(LicenseManager.IsActive());

            // The user's clock passing: the stored start moves into the past.
            File.WriteAllText(LicenseManager.TrialPath, DateTime.UtcNow.AddDays(-10).ToString("o"));
            LicenseManager.Initialize();
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
            Assert.Equal(4, LicenseManager.DaysLeft);

            // A start 15 days ago is past the 14 days, so the status turns Expired.
            File.WriteAllText(LicenseManager.TrialPath, DateTime.UtcNow.AddDays(-15).ToString("o"));
            LicenseManager.Initialize();
            Assert.Equal(LicenseStatus.Expired, LicenseManager.Status);
            Assert.False(LicenseManager.IsActive());

            // An edited record neither restarts nor lengthens the trial.
            File.WriteAllText(LicenseManager.TrialPath, DateTime.UtcNow.AddDays(30).ToString("o"));
            LicenseManager.Initialize();
            Assert.False(LicenseManager.IsActive());
            // Unparsable text also leaves the trial inactive.
            File.WriteAllText(LicenseManager.TrialPath, "garbage");
            LicenseManager.Initialize();
            Assert.False(LicenseManager.IsActive());

            // Leaves a fresh trial for the tests that run after this one.
            StartFreshTrial();
        }

        [Fact]
        public void ImportRefusesGarbageAndAnUnsignedLicenceAndKeepsTheTrial()
        {
            StartFreshTrial();
            // A payload bound to this machine with a far expiry, so only the signature check can
            // refuse it.
            string payload = "{\"key\":\"ABCD\",\"email\":\"a@example.com\",\"machineId\":\"" + HardwareFingerprint.Get() +
                             "\",\"expires\":\"2099-01-01T00:00:00Z\",\"trial\":false}";
            // The Base64 payload, a dot, then a Base64 signature block that no key here signed.
            string forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(new byte[256]);

            foreach (string text in new[] { "not a licence", forged })
            {
                var (ok, message) = LicenseManager.ImportLicense(text);
                Assert.False(ok);
                // Both inputs must get the same LicenseInvalid message.
                Assert.Equal(LocalizationManager.T("LicenseInvalid"), message);
            }
            // A refused import writes no licence file and leaves the trial running.
            Assert.False(File.Exists(LicenseManager.LicensePath));
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
        }
    }
}

/*
 * Decides whether the add-in may run by holding one licence state and one expiry in static fields
 * that every check reads. Initialize must run first: it verifies the stored licence file or, when
 * there is none, starts or resumes a trial from a start time recorded beside it. ImportLicense and
 * ActivateAsync both go through Check, which tests signature, machine binding and expiry, and only
 * a Valid or Trial result is written to disk and applied. Status re-tests the expiry on each read,
 * so a running session lapses without another check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SheetMetalDxfExporter.Localization;

namespace SheetMetalDxfExporter.Licensing
{
    /// <summary>
    /// The add-in's licence state. A licence is the text "base64(JSON payload).base64(signature)",
    /// the signature being RSA SHA-256 over the payload bytes, checked with
    /// LicenseBuildConfig.PublicKeyXml; it is bound to HardwareFingerprint.Get() and carries an
    /// expiry. Without a stored licence a fixed trial starts on the first run.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Length of the first-run trial; the expiry is the recorded start plus this many days.
        /// </summary>
        internal const int TrialDays = 14;

        /// <summary>Points activation at another server (e.g. the local stand-in).</summary>
        internal const string ActivationUrlVariable = "FLAT2DXF_ACTIVATION_URL";

        /// <summary>
        /// One client shared by every activation. A request that takes longer than 30 seconds is
        /// cancelled and reported through the catch in ActivateAsync.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// The raw result of the last Apply, read only through Status, which overlays the expiry
        /// test.
        /// </summary>
        private static LicenseStatus _status;

        internal static string LicensePath => Path.Combine(AppSettings.FolderPath, "license.lic");
        internal static string TrialPath => Path.Combine(AppSettings.FolderPath, "trial.dat");

        /// <summary>A Valid or Trial state whose expiry has passed reads as Expired.</summary>
        public static LicenseStatus Status =>
            (_status == LicenseStatus.Valid || _status == LicenseStatus.Trial) && !(ExpiresAt > DateTime.UtcNow)
                ? LicenseStatus.Expired
                : _status;

        /// <summary>UTC end of the licence or trial; null when none is known.</summary>
        public static DateTime? ExpiresAt { get; private set; }

        /// <summary>
        /// Whole days, rounded up and never negative: 2.3 days left shows 3, half a day shows 1,
        /// and any time past expiry shows 0.
        /// </summary>
        public static int DaysLeft =>
            ExpiresAt.HasValue ? Math.Max(0, (int)Math.Ceiling((ExpiresAt.Value - DateTime.UtcNow).TotalDays)) : 0;

        public static bool IsActive()
        {
            var status = Status;
            return status == LicenseStatus.Valid || status == LicenseStatus.Trial;
        }

        /// <summary>Reads the stored licence, or starts or resumes the trial. Never throws.</summary>
        public static void Initialize()
        {
            try
            {
                // A stored licence file takes precedence. If it fails its check, that failing
                // state is applied and the trial is not consulted.
                if (File.Exists(LicensePath))
                {
                    var (status, expiresAt) = Check(File.ReadAllText(LicensePath));
                    Apply(status, expiresAt);
                }
                else
                {
                    InitializeTrial();
                }
                Logger.WriteLine("License: " + Status + (ExpiresAt.HasValue ? " until " + ExpiresAt.Value.ToString("o") : ""));
            }
            catch (Exception ex)
            {
                Logger.WriteLine("LicenseManager.Initialize: " + ex.Message);
                // Any failure, such as an unreadable file, leaves the add-in inactive with no
                // expiry.
                Apply(LicenseStatus.NotFound, null);
            }
        }

        /// <summary>
        /// The trial record holds the UTC start of the trial. It is written once; a record that
        /// cannot be read, or that starts in the future, ends the trial.
        /// </summary>
        private static void InitializeTrial()
        {
            DateTime now = DateTime.UtcNow;
            // The record is created only when absent and never rewritten, so later runs keep the
            // first start time.
            if (!File.Exists(TrialPath))
            {
                Directory.CreateDirectory(AppSettings.FolderPath);
                // The round-trip "o" format keeps the UTC marker, which TryParse below reads back
                // as the same instant.
                File.WriteAllText(TrialPath, now.ToString("o", CultureInfo.InvariantCulture));
            }

            // Parsed as UTC. A start recorded at some moment gives an expiry exactly fourteen days
            // later, and Status turns it to Expired once that moment passes.
            if (DateTime.TryParse(File.ReadAllText(TrialPath).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime start) && start <= now)
            {
                Apply(LicenseStatus.Trial, start.AddDays(TrialDays));
            }
            else
            {
                Apply(LicenseStatus.Expired, null);
            }
        }

        public static (bool ok, string message) ImportLicense(string licenseText)
        {
            try
            {
                // The trimmed text is what gets verified and stored, so the file holds exactly the
                // checked licence.
                string text = (licenseText ?? string.Empty).Trim();
                var (status, expiresAt) = Check(text);
                // A rejected licence is not written, and the current state is left as it was.
                if (status != LicenseStatus.Valid && status != LicenseStatus.Trial)
                    return (false, Reason(status));

                Directory.CreateDirectory(AppSettings.FolderPath);
                File.WriteAllText(LicensePath, text);
                Apply(status, expiresAt);
                // expiresAt has a value here because Check returns one with every Valid or Trial
                // result.
                Logger.WriteLine("License imported: " + status + " until " + expiresAt.Value.ToString("o"));
                return (true, null);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("LicenseManager.ImportLicense: " + ex.Message);
                return (false, ex.Message);
            }
        }

        public static async Task<(bool ok, string message)> ActivateAsync(string key, string email)
        {
            try
            {
                // The environment variable, when set and not blank, overrides the endpoint built
                // into LicenseBuildConfig.
                string endpoint = Environment.GetEnvironmentVariable(ActivationUrlVariable);
                if (string.IsNullOrWhiteSpace(endpoint))
                    endpoint = LicenseBuildConfig.ActivationEndpoint;

                // Binds the request to this machine; the returned licence must carry the same
                // machine ID to pass Check.
                var request = new ActivationRequest
                {
                    Key = (key ?? string.Empty).Trim(),
                    Email = (email ?? string.Empty).Trim(),
                    MachineId = HardwareFingerprint.Get()
                };
                using (var content = new StringContent(ToJson(request), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(endpoint, content).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is parsed before the status test, so a failing answer can still
                    // supply its error text. A body that is not JSON yields null rather than an
                    // exception.
                    ActivationAnswer answer = FromJson<ActivationAnswer>(Encoding.UTF8.GetBytes(body ?? string.Empty));
                    if (!response.IsSuccessStatusCode)
                    {
                        string reason = answer?.Error;
                        // Falls back to the HTTP status, such as "404 Not Found", when the server
                        // gives no error text.
                        return (false, string.IsNullOrWhiteSpace(reason)
                            ? (int)response.StatusCode + " " + response.ReasonPhrase
                            : reason);
                    }
                    if (string.IsNullOrWhiteSpace(answer?.License))
                        return (false, T("LicenseInvalid"));
                    // The server's licence goes through the same verification and storage as a
                    // manual import, so a licence for another machine is still refused.
                    return ImportLicense(answer.License);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("LicenseManager.ActivateAsync: " + ex.Message);
                // Reports the inner exception's message when there is one, which for a wrapped
                // network error is the more specific cause.
                return (false, (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// The state a licence text gives on this machine now: signature first, then machine,
        /// then expiry. Text that is not a licence is InvalidSignature.
        /// </summary>
        private static (LicenseStatus status, DateTime? expiresAt) Check(string text)
        {
            // Base64 has no dots, so a well-formed licence splits into exactly two parts.
            string[] parts = (text ?? string.Empty).Trim().Split('.');
            if (parts.Length != 2) return (LicenseStatus.InvalidSignature, null);

            byte[] payloadBytes;
            try
            {
                payloadBytes = Convert.FromBase64String(parts[0]);
                byte[] signature = Convert.FromBase64String(parts[1]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(LicenseBuildConfig.PublicKeyXml);
                    // PKCS#1 v1.5 verification of SHA-256 over the decoded payload bytes, done
                    // before any of the payload is trusted.
                    if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                        return (LicenseStatus.InvalidSignature, null);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return (LicenseStatus.InvalidSignature, null);
            }

            // A correctly signed payload that is not valid JSON, or that lacks a parseable expiry,
            // is still reported as InvalidSignature.
            LicensePayload payload = FromJson<LicensePayload>(payloadBytes);
            if (payload == null || !DateTime.TryParse(payload.Expires, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime expires))
                return (LicenseStatus.InvalidSignature, null);
            // The comparison ignores case, so a payload with lower-case hex still matches the
            // upper-case fingerprint.
            if (!string.Equals(payload.MachineId, HardwareFingerprint.Get(), StringComparison.OrdinalIgnoreCase))
                return (LicenseStatus.WrongMachine, expires);
            // Like WrongMachine above, Expired still returns the date, which Initialize applies
            // and logs.
            if (expires <= DateTime.UtcNow)
                return (LicenseStatus.Expired, expires);
            // The signed trial flag decides between Trial and Valid; both count as active.
            return (payload.Trial ? LicenseStatus.Trial : LicenseStatus.Valid, expires);
        }

        /// <summary>
        /// The only writer of the licence state; every path sets the expiry and the status
        /// together.
        /// </summary>
        private static void Apply(LicenseStatus status, DateTime? expiresAt)
        {
            ExpiresAt = expiresAt;
            _status = status;
        }

        private static string Reason(LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.Expired: return T("LicenseExpired");
                case LicenseStatus.WrongMachine: return "License belongs to another machine.";
                default: return T("LicenseInvalid");
            }
        }

        private static string T(string key) => LocalizationManager.T(key);

        private static string ToJson<TValue>(TValue value)
        {
            using (var memory = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TValue)).WriteObject(memory, value);
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        /// <summary>Null when the bytes are not that JSON object.</summary>
        private static TValue FromJson<TValue>(byte[] json) where TValue : class
        {
            try
            {
                using (var memory = new MemoryStream(json))
                    return new DataContractJsonSerializer(typeof(TValue)).ReadObject(memory) as TValue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Field names match the lower-case JSON keys; Check reads only MachineId, Expires and
        /// Trial.
        /// </summary>
        [DataContract]
        private sealed class LicensePayload
        {
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "email")] public string Email { get; set; }
            [DataMember(Name = "machineId")] public string MachineId { get; set; }
            /// <summary>ISO 8601 UTC date and time.</summary>
            [DataMember(Name = "expires")] public string Expires { get; set; }
            [DataMember(Name = "trial")] public bool Trial { get; set; }
        }

        [DataContract]
        private sealed class ActivationRequest
        {
            [DataMember(Name = "key", Order = 0)] public string Key { get; set; }
            [DataMember(Name = "email", Order = 1)] public string Email { get; set; }
            [DataMember(Name = "machineId", Order = 2)] public string MachineId { get; set; }
        }

        /// <summary>The server answers {"license": "..."} on success and {"error": "..."} otherwise.</summary>
        [DataContract]
        private sealed class ActivationAnswer
        {
            [DataMember(Name = "license")] public string License { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
        }
    }
}

/*
 * Decides whether the current user may run the product, and with which edition and license type,
 * by one of two paths. The first uses a license key stored under the current user's registry
 * subkey and checks it against the remote validate endpoint. The second runs only when no key is
 * stored, and verifies a JSON certificate in the common application data folder by its RSA
 * signature, machine identifier and expiry. The validation paths keep their outcome in static
 * fields, which GetEdition and GetLicenseType read before they fall back to the registry and the
 * certificate file. Each successful server answer is written back to the registry with a UTC
 * timestamp. Within this class, a key first reaches the registry through ActivateKeyAsync, and
 * ClearServerKey removes it again.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XLRaterContracts.Licensing
{
    /// <summary>
    /// XL++ License Validator.
    ///
    /// Two independent validation paths:
    ///   1. Server key  → validate.php / activate.php (online + 3-day grace)
    ///   2. Offline cert → license.json (RSA-signed)
    /// </summary>
    public static class LicenseValidator
    {
        // RSA public key used to verify offline certificates
        private const string PublicKey =
            "<RSAKeyValue><Modulus>vY/OpTWLzuXv6WjrG1m+Q0og3B52Zaa1jzBpFlDzvB0J/\n" +
            "                    sbkLt5huZgZ2e2Mgaj2orngPeAzRnbG+o6q8fvP9Qb774nX9K0ymi/WQbP50cU4LTPYYUbkn2ITU0HWUyBYYLT6qe15J1T0j9Pxa2/\n" +
            "                    Ys4KdSI2qLSLX4U4UQS9pQRvym4tEeby9auK99GaQWdZ9zJIbcq5400bzHfQpUu1doRU6C+MnMUmqPpaBXN14QbZLvzYkO44gdDwty\n" +
            "                    I6DUt2cRWa9Ri2r7p6WKlfLy1m0FH8bULazgFxMSMzxsAi03mzJ8lnqO9imTRtXKXnqW1xuZq6TGNr+hUHsedu8PLJAXQ==\n" +
            "                    </Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // The offline certificate lives in the machine-level XL++ folder.
        private static readonly string LicensePath;
        /// <summary>
        /// Base address only; the activate.php and validate.php endpoint names are appended at each
        /// call site.
        /// </summary>
        private const string LicenseServerBase = "https://activation.example/api";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds every value named below, so server-key state
        /// is per user, while LicensePath points to a machine-wide folder.
        /// </summary>
        private const string RegKeyPath = @"Software\XLPlusPlus";
        private const string RegValueKey = "LicenseKey";
        private const string RegValueEdition = "LicenseEdition";
        private const string RegValueExpiry = "LicenseExpiry";
        private const string RegValueName = "LicenseName";
        private const string RegValueLastCheck = "LicenseLastCheck";
        private const string RegValueLicenseType = "LicenseType";  // "licensed" or "trial"
        /// <summary>
        /// After a failed server call, the cached registry values still count for this many days
        /// after the last successful check; for example, a last check 2.5 days ago passes through
        /// BuildFromCache, while one 3.2 days ago returns false.
        /// </summary>
        private const int GraceDays = 3;
        /// <summary>
        /// Only the synchronous path uses this: if the last successful check is under 60 minutes
        /// old, no request is sent. For example, 45 minutes reads the registry, and 61 minutes
        /// calls the server.
        /// </summary>
        private const int CheckIntervalMins = 60;

        // HttpClient singleton
        private static readonly HttpClient _http;

        /// <summary>
        /// Runs once, before any member of the class is first used, so the path and the shared
        /// client are ready for every public method.
        /// </summary>
        static LicenseValidator()
        {
            LicensePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "XL++", "license.json");

            // One client is shared by activation, validation and the connection test; a call that
            // exceeds the 15-second timeout throws, and each caller handles that throw in its own
            // way.
            _http = new HttpClient(new HttpClientHandler());
            _http.Timeout = TimeSpan.FromSeconds(15);

            // The protocol setting is process-wide, and the empty catch keeps a refusal here from
            // failing type initialization, which would leave the whole class unusable.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        // In-process cache
        private static bool? _cachedResult = null;
        /// <summary>
        /// Null means "not yet known", which makes GetEdition and GetLicenseType read the registry
        /// and the certificate file instead.
        /// </summary>
        private static string? _cachedEdition = null;
        private static string? _cachedLicenseType = null;

        // ---------------------------------------------------------------
        // PUBLIC API
        // ---------------------------------------------------------------

        /// <summary>
        /// Main validation entry point — synchronous wrapper.
        /// </summary>
        public static bool Validate()
        {
            // A stored key takes priority: while one exists, the offline certificate is never
            // consulted, even if the server rejects the key.
            var serverKey = GetStoredServerKey();
            if (!string.IsNullOrEmpty(serverKey))
            {
                var result = ValidateServerKeySync(serverKey);
                _cachedResult = result;
                return result;
            }

            // Reached only when the registry holds no key or the read failed, because
            // GetStoredServerKey turns errors into null.
            var offline = ValidateOffline();
            _cachedResult = offline;
            return offline;
        }

        /// <summary>
        /// Async variant.
        /// </summary>
        public static async Task<bool> ValidateAsync()
        {
            // Unlike Validate, this path never applies the 60-minute shortcut, and a network or
            // parse exception from the server call propagates to the caller instead of falling
            // back to the grace period.
            var serverKey = GetStoredServerKey();
            if (!string.IsNullOrEmpty(serverKey))
            {
                var result = await ValidateServerKeyAsync(serverKey);
                _cachedResult = result;
                return result;
            }

            var offline = ValidateOffline();
            _cachedResult = offline;
            return offline;
        }

        /// <summary>
        /// Activate a license key with the license server.
        /// </summary>
        public static async Task<(bool success, string? error, string edition, int daysLeft, string licenseType)> ActivateKeyAsync(string licenseKey)
        {
            // The key is trimmed and upper-cased before the prefix test, so " xlpp-ab12 " becomes
            // "XLPP-AB12" and passes; a null key becomes empty and fails.
            licenseKey = licenseKey?.Trim().ToUpperInvariant() ?? "";
            if (!licenseKey.StartsWith("XLPP-"))
                return (false, "Invalid key format. Keys start with XLPP-", "base", 0, "trial");

            string machineId = MachineIdHelper.GetMachineId();
            string machineName = Environment.MachineName;

            var payload = $"{{\"key\":\"{licenseKey}\",\"machine_id\":\"{machineId}\",\"machine_name\":\"{machineName}\"}}";
            try
            {
                var response = await _http.PostAsync(
                    $"{LicenseServerBase}/activate.php",
                    new StringContent(payload, Encoding.UTF8, "application/json"));

                // The body is parsed whatever the HTTP status; a body that is not JSON makes Parse
                // throw, and that ends in the catch below with the connection message.
                var json = await response.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);

                // A missing "ok" field counts as failure.
                bool ok = obj["ok"]?.Value<bool>() ?? false;
                if (!ok)
                {
                    var err = obj["error"]?.ToString() ?? "Activation failed.";
                    return (false, err, "base", 0, "trial");
                }

                // Absent fields default to edition "base", 30 days left and type "trial". The
                // days-left figure is returned only, while the registry stores expires_at instead.
                string edition = obj["edition"]?.ToString() ?? "base";
                int daysLeft = obj["days_left"]?.Value<int>() ?? 30;
                string expiresAt = obj["expires_at"]?.ToString() ?? "";
                string name = obj["name"]?.ToString() ?? "";
                string licenseType = obj["license_type"]?.ToString() ?? "trial";

                // StoreServerKeyInRegistry rethrows registry errors, so a failed write is caught
                // below and reported with the same server-unreachable text.
                StoreServerKeyInRegistry(licenseKey, edition, expiresAt, name, licenseType);
                _cachedResult = true;
                _cachedEdition = edition;
                _cachedLicenseType = licenseType;

                return (true, null, edition, daysLeft, licenseType);
            }
            catch (Exception ex)
            {
                return (false, "Could not reach license server. Check your internet connection.\n" + ex.Message, "base", 0, "trial");
            }
        }

        public static string GetMachineId() => MachineIdHelper.GetMachineId();

        /// <summary>
        /// Do we have a server key stored in the registry?
        /// </summary>
        public static bool HasServerKey()
        {
            return !string.IsNullOrEmpty(GetStoredServerKey());
        }

        /// <summary>
        /// Check if an offline license cert file exists.
        /// </summary>
        public static bool HasOfflineLicense()
        {
            return System.IO.File.Exists(LicensePath);
        }

        /// <summary>
        /// True if the stored edition is 'ai'.
        /// </summary>
        public static bool IsAiEdition() =>
            string.Equals(GetEdition(), "ai", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if the stored license type is 'licensed'.
        /// </summary>
        public static bool IsLicensed() =>
            string.Equals(GetLicenseType(), "licensed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Get the stored edition (from registry or offline cert).
        /// </summary>
        public static string GetEdition()
        {
            // Order of lookup: the in-process cache, then the registry value, then the mere
            // presence of the certificate file, which selects "ai" without checking its signature,
            // and otherwise "base".
            if (_cachedEdition != null) return _cachedEdition;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                var stored = key?.GetValue(RegValueEdition) as string;
                if (!string.IsNullOrEmpty(stored)) return stored;
            }
            catch { }

            // Fallback: check offline cert
            if (File.Exists(LicensePath))
                return "ai";

            return "base";
        }

        /// <summary>
        /// Get license type from the registry; 'licensed' if only an offline cert
        /// exists, otherwise 'trial'.
        /// </summary>
        public static string GetLicenseType()
        {
            // Uses the same lookup order as GetEdition: the presence of the certificate file
            // yields "licensed", and nothing found yields "trial".
            if (_cachedLicenseType != null) return _cachedLicenseType;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                var stored = key?.GetValue(RegValueLicenseType) as string;
                if (!string.IsNullOrEmpty(stored)) return stored;
            }
            catch { }

            // Offline cert present counts as licensed
            if (File.Exists(LicensePath))
                return "licensed";

            return "trial";
        }

        /// <summary>
        /// The registry expiry is read first and the certificate expiry second. The cast truncates
        /// and Math.Max clamps, so an expiry 10.7 days away gives 10 and a past one gives 0. If
        /// neither source yields a parseable date, the result is int.MaxValue.
        /// </summary>
        public static int DaysRemaining()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                var expStr = key?.GetValue(RegValueExpiry) as string;
                // The registry expiry is parsed with the current culture, unlike the certificate
                // expiry below, which must match yyyy-MM-dd exactly.
                if (!string.IsNullOrEmpty(expStr) && DateTime.TryParse(expStr, out var expDt))
                    return Math.Max(0, (int)(expDt - DateTime.UtcNow).TotalDays);
            }
            catch { }

            // Offline cert
            try
            {
                if (File.Exists(LicensePath))
                {
                    var content = File.ReadAllText(LicensePath);
                    var data = JsonConvert.DeserializeObject<LicenseModel>(content);
                    if (data?.expiry != null && DateTime.TryParseExact(data.expiry, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var exp))
                        return Math.Max(0, (int)(exp - DateTime.UtcNow).TotalDays);
                }
            }
            catch { }

            return int.MaxValue; // perpetual / offline AI
        }

        // ---------------------------------------------------------------
        // OFFLINE VALIDATION
        // ---------------------------------------------------------------

        private static bool ValidateOffline()
        {
            // Any exception, such as malformed JSON, bad base64, a missing expiry or a failed
            // parse, ends in the catch and returns false.
            try
            {
                if (!File.Exists(LicensePath)) return false;

                var content = File.ReadAllText(LicensePath);
                var root = JObject.Parse(content);
                // The signature is taken from the raw JSON before deserialization, so a blank or
                // absent signature rejects the file early.
                var signature = root["signature"]?.ToString();
                if (string.IsNullOrWhiteSpace(signature)) return false;

                var data = JsonConvert.DeserializeObject<LicenseModel>(content);
                if (data == null) return false;

                // Seven fields are joined with '|' in this fixed order, and the signature field is
                // left out. A null field becomes an empty segment. Changing the order or the
                // separator would make every issued certificate fail to verify.
                string payload =
                    $"{data.product}|{data.firstname}|{data.lastname}|{data.email}|{data.empid}|{data.machineid}|{data.expiry}";
                byte[] dataBytes = Encoding.UTF8.GetBytes(payload);
                byte[] signatureBytes = Convert.FromBase64String(signature);

                // SHA-256 with PKCS#1 v1.5 padding must match whatever signed the certificate.
                using (var verifier = RSA.Create())
                {
                    verifier.FromXmlString(PublicKey);
                    if (!verifier.VerifyData(dataBytes, signatureBytes,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return false;
                }

                // Binds the certificate to this computer: the id in the file is trimmed and
                // compared without regard to case. If the local id fell back to "UNKNOWN", only a
                // certificate carrying that same string matches.
                string localId = MachineIdHelper.GetMachineId();
                string fileId = (data.machineid ?? "").Trim().ToUpperInvariant();
                if (!localId.Equals(fileId, StringComparison.OrdinalIgnoreCase))
                    return false;

                // The parsed date is midnight at the start of the expiry day and is compared with
                // the current UTC time, so the certificate stops passing as soon as that day
                // begins in UTC.
                var expiryDate = DateTime.ParseExact(data.expiry, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture);
                if (DateTime.UtcNow > expiryDate) return false;

                // Success fixes the cached edition to "ai" and the type to "licensed", whatever
                // the certificate's product field says.
                _cachedEdition = "ai";
                _cachedLicenseType = "licensed";
                return true;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // SERVER KEY VALIDATION (online + grace period)
        // ---------------------------------------------------------------

        // Sync wrapper: blocks the caller until the server answers
        private static bool ValidateServerKeySync(string key)
        {
            // Within the check interval, only registry values decide the result and no request is
            // sent.
            if (IsCacheValid())
                return BuildFromCache(key);

            // The async call runs on the thread pool, so its awaits do not need the blocked
            // caller's synchronization context. Any exception, including a timeout, falls back to
            // the grace period.
            try
            {
                // Run the async call on the thread pool and block on its result
                var result = Task.Run(() => ValidateServerKeyAsync(key)).GetAwaiter().GetResult();
                return result;
            }
            catch
            {
                // Network failed — check grace period
                return CheckGracePeriod(key);
            }
        }

        /// <summary>
        /// A single request leads to three outcomes: "ok" false is treated like an outage and goes
        /// to the grace check, "valid" false fails without touching the registry, and both true
        /// refresh the registry and the cache.
        /// </summary>
        private static async Task<bool> ValidateServerKeyAsync(string key)
        {
            string machineId = MachineIdHelper.GetMachineId();

            var payload = $"{{\"key\":\"{key}\",\"machine_id\":\"{machineId}\"}}";
            var response = await _http.PostAsync(
                $"{LicenseServerBase}/validate.php",
                new StringContent(payload, Encoding.UTF8, "application/json"));

            var json = await response.Content.ReadAsStringAsync();
            var obj = JObject.Parse(json);

            bool ok = obj["ok"]?.Value<bool>() ?? false;
            bool valid = obj["valid"]?.Value<bool>() ?? false;

            if (!ok)
                return CheckGracePeriod(key);

            if (!valid)
            {
                _cachedResult = false;
                return false;
            }

            string edition = obj["edition"]?.ToString() ?? "base";
            string expiresAt = obj["expires_at"]?.ToString() ?? "";
            string name = obj["name"]?.ToString() ?? "";
            string licenseType = obj["license_type"]?.ToString() ?? "trial";

            // Rewriting the values also resets LastCheck, which restarts both the 60-minute window
            // and the 3-day grace period.
            StoreServerKeyInRegistry(key, edition, expiresAt, name, licenseType);
            _cachedEdition = edition;
            _cachedLicenseType = licenseType;
            _cachedResult = true;
            return true;
        }

        // ---------------------------------------------------------------
        // REGISTRY HELPERS
        // ---------------------------------------------------------------

        // Internal: read raw key from registry
        private static string? GetStoredServerKey()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                return key?.GetValue(RegValueKey) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens the subkey or creates it. LastCheck is written in the round-trip "o"
        /// format, so IsCacheValid and CheckGracePeriod can read it back as UTC with RoundtripKind.
        /// </summary>
        private static void StoreServerKeyInRegistry(
            string key, string edition, string expiry, string name,
            string licenseType = "trial")
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RegKeyPath);
                if (k == null)
                    throw new Exception("Could not create/open registry key: " + RegKeyPath);
                k.SetValue(RegValueKey, key);
                k.SetValue(RegValueEdition, edition ?? "base");
                k.SetValue(RegValueName, name ?? "");
                k.SetValue(RegValueExpiry, expiry ?? "");
                k.SetValue(RegValueLicenseType, licenseType ?? "trial");
                k.SetValue(RegValueLastCheck, DateTime.UtcNow.ToString("o"));

            }
            catch (Exception)
            {
                // The exception passes to the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Returns false when the timestamp is missing, unparseable or at least 60 minutes old.
        /// </summary>
        private static bool IsCacheValid()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                string? lastCheck = key?.GetValue(RegValueLastCheck) as string;
                if (string.IsNullOrEmpty(lastCheck)) return false;
                if (!DateTime.TryParse(lastCheck, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    return false;
                return (DateTime.UtcNow - t).TotalMinutes < CheckIntervalMins;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the result from registry values only. Missing values default to "base" and
        /// "trial". An empty or unparseable expiry counts as not expired, so only a parseable past
        /// date fails.
        /// </summary>
        private static bool BuildFromCache(string key)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                string edition = regKey?.GetValue(RegValueEdition) as string ?? "base";
                string expStr = regKey?.GetValue(RegValueExpiry) as string ?? "";
                string licenseType = regKey?.GetValue(RegValueLicenseType) as string ?? "trial";

                if (DateTime.TryParse(expStr, out var exp) && DateTime.UtcNow > exp)
                {
                    _cachedResult = false;
                    return false;
                }

                _cachedEdition = edition;
                _cachedLicenseType = licenseType;
                _cachedResult = true;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reached after a network failure or an "ok" false answer. For example, a last check 2
        /// days ago defers to BuildFromCache, which can still fail on expiry, while 4 days ago or a
        /// missing timestamp gives false.
        /// </summary>
        private static bool CheckGracePeriod(string key)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(RegKeyPath);
                string? lastCheck = regKey?.GetValue(RegValueLastCheck) as string;

                if (!string.IsNullOrEmpty(lastCheck) &&
                    DateTime.TryParse(lastCheck, null, System.Globalization.DateTimeStyles.RoundtripKind,
                    out var t))
                {
                    double daysSinceLastCheck = (DateTime.UtcNow - t).TotalDays;
                    if (daysSinceLastCheck <= GraceDays)
                    {
                        // Within grace — use cached edition/status
                        return BuildFromCache(key);
                    }
                }
            }
            catch { }

            _cachedResult = false;
            return false;
        }

        /// <summary>
        /// Posts a fixed test key and returns the HTTP status with the raw body, or the exception
        /// text; it does not throw. The protocol assignment inside is process-wide and replaces the
        /// constructor's value for all later requests.
        /// </summary>
        public static async Task<string> TestConnectionAsync()
        {
            try
            {
                // Restrict to TLS 1.1 / 1.2
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;

                var payload = "{\"key\":\"XLPP-TEST\",\"machine_id\":\"TEST\"}";
                var response = await _http.PostAsync(
                    $"{LicenseServerBase}/validate.php",
                    new StringContent(payload, Encoding.UTF8, "application/json"));

                string body = await response.Content.ReadAsStringAsync();
                return $"HTTP {(int)response.StatusCode}: {body}";
            }
            catch (Exception ex)
            {
                return $"ERROR: {ex.GetType().Name} — {ex.Message}"
                     + (ex.InnerException != null ? $" | Inner: {ex.InnerException.Message}" : "");
            }
        }

        /// <summary>
        /// Remove the stored server key values from the current user's registry
        /// and clear the in-process cache.
        /// </summary>
        public static void ClearServerKey()
        {
            // Each value is deleted on its own, and missing values are ignored. If the subkey does
            // not exist, the method returns before the cache is cleared. Once the key is gone,
            // Validate takes the offline path.
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegKeyPath, writable: true);
                if (k == null) return;
                foreach (var n in new[] {
                    RegValueKey, RegValueEdition, RegValueExpiry,
                    RegValueName, RegValueLastCheck, RegValueLicenseType })
                    try { k.DeleteValue(n, throwOnMissingValue: false); } catch { }

                _cachedResult = null;
                _cachedEdition = null;
                _cachedLicenseType = null;
            }
            catch { }
        }
    }

    // Offline certificate model
    public class LicenseModel
    {
        /// <summary>
        /// Property names match the certificate's JSON keys. All fields except signature make up
        /// the signed payload built in ValidateOffline.
        /// </summary>
        public string product { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string email { get; set; }
        public string empid { get; set; }
        public string expiry { get; set; }
        public string machineid { get; set; }
        public string signature { get; set; }
    }
}

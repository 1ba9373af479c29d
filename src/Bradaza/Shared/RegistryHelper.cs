/*
 * Stores and reads the application's per-user settings as named values under one registry key,
 * with a typed getter that supplies a default and a setter for each setting. Every getter goes
 * through Get or GetInt, which reopen the key on each call, and every setter goes through Set or
 * SetInt, which create the key when it is absent. Nothing is cached, so calls may come in any
 * order and each read sees the latest write. The SQL password is stored encrypted with DPAPI for
 * the current user and Base64-encoded. The LAN helpers combine a stored or detected IPv4 address
 * with the configured port to build URLs.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Bradaza.Shared
{
    /// <summary>
    /// Static accessors for settings under HKEY_CURRENT_USER\SOFTWARE\Bradaza. Every read and
    /// write swallows exceptions, so a missing key or denied access yields the fallback on read and
    /// silently drops a write.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Get and GetInt open this subkey read-only; Set and SetInt create it on demand.
        /// </summary>
        private const string RootKey = @"SOFTWARE\Bradaza";

        /// <summary>
        /// Value names under RootKey. SetupComplete, WebsitePort and NatEnabled are written as
        /// DWORDs through SetInt; the others are written as strings.
        /// </summary>
        public const string K_InstallRoot = "InstallRoot";
        public const string K_SetupComplete = "SetupComplete";
        public const string K_SetupMode = "SetupMode";
        public const string K_ServerIp = "ServerIp";
        public const string K_WebsitePort = "WebsitePort";
        public const string K_WebsiteBindHost = "WebsiteBindHost";
        public const string K_SqlInstance = "SqlInstance";
        public const string K_SqlAuthMode = "SqlAuthMode";
        public const string K_SqlUser = "SqlUser";
        public const string K_SqlPassword = "SqlPassword";
        public const string K_LauncherServerIp = "LauncherServerIp";
        public const string K_LanIp = "LanIp";
        public const string K_NatEnabled = "NatEnabled";
        public const string K_ControlCenterPath = "ControlCenterPath";
        public const string K_WizardPath = "WizardPath";

        /// <summary>
        /// Fallbacks returned when a value is missing or unreadable. Getters without a listed
        /// default, such as GetSqlUser or GetWizardPath, fall back to an empty string.
        /// </summary>
        public const string DefaultInstallRoot = @"C:\Bradaza";
        public const string DefaultServerIp = "127.0.0.1";
        public const int DefaultWebsitePort = 3000;
        public const string DefaultWebsiteBindHost = "127.0.0.1";
        public const string DefaultSqlInstance = @".\SQLEXPRESS";
        public const string DefaultSqlAuthMode = "trusted";

        
        /// <summary>
        /// First run depends only on InstallRoot being missing, empty or whitespace, not on
        /// SetupComplete; in that same state GetInstallRoot returns DefaultInstallRoot.
        /// </summary>
        public static bool IsFirstRun() => string.IsNullOrWhiteSpace(Get(K_InstallRoot));

        /// <summary>
        /// Only an exact 1 counts as complete; a missing value reads as 0.
        /// </summary>
        public static bool IsSetupComplete() => GetInt(K_SetupComplete) == 1;

        public static string GetInstallRoot() => Get(K_InstallRoot, DefaultInstallRoot);
        public static string GetServerIp() => Get(K_ServerIp, DefaultServerIp);
        public static int GetWebsitePort() => GetInt(K_WebsitePort, DefaultWebsitePort);
        public static string GetWebsiteBindHost() => Get(K_WebsiteBindHost, DefaultWebsiteBindHost);
        public static string GetSqlInstance() => Get(K_SqlInstance, DefaultSqlInstance);
        public static string GetSqlAuthMode() => Get(K_SqlAuthMode, DefaultSqlAuthMode);
        public static string GetSqlUser() => Get(K_SqlUser);
        /// <summary>
        /// Reverses SetSqlPassword: Base64-decode, DPAPI-unprotect with the current user's key,
        /// then decode as UTF-8. Any failure, such as bad Base64 or data protected by another user,
        /// returns an empty string, exactly as an unset password does.
        /// </summary>
        public static string GetSqlPassword()
        {
            var stored = Get(K_SqlPassword);
            if (string.IsNullOrEmpty(stored)) return "";
            try
            {
                var bytes = Convert.FromBase64String(stored);
                var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch { return ""; }
        }
        public static string GetSetupMode() => Get(K_SetupMode, "solo");
        public static bool GetNatEnabled() => GetInt(K_NatEnabled) == 1;
        public static string GetControlCenterPath() => Get(K_ControlCenterPath);
        public static string GetWizardPath() => Get(K_WizardPath);

  
        public static void SetInstallRoot(string path) => Set(K_InstallRoot, path);
        public static void SetSetupComplete(bool complete) => SetInt(K_SetupComplete, complete ? 1 : 0);
        public static void SetSetupMode(string mode) => Set(K_SetupMode, mode);
        /// <summary>
        /// The same address is also written to LauncherServerIp, so the two values stay in step.
        /// </summary>
        public static void SetServerIp(string ip)
        {
            Set(K_ServerIp, ip);
            Set(K_LauncherServerIp, ip);
        }
        public static void SetWebsitePort(int port) => SetInt(K_WebsitePort, port);
        public static void SetWebsiteBindHost(string host) => Set(K_WebsiteBindHost, host);
        public static void SetSqlInstance(string instance) => Set(K_SqlInstance, instance);
        public static void SetSqlAuthMode(string mode) => Set(K_SqlAuthMode, mode);
        public static void SetSqlUser(string user) => Set(K_SqlUser, user);
        /// <summary>
        /// A null or empty password is stored as an empty string, which GetSqlPassword maps back to
        /// "". Otherwise the UTF-8 bytes are protected for the current user and stored as Base64
        /// text.
        /// </summary>
        public static void SetSqlPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) { Set(K_SqlPassword, ""); return; }
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            Set(K_SqlPassword, Convert.ToBase64String(encrypted));
        }
        public static void SetNatEnabled(bool enabled) => SetInt(K_NatEnabled, enabled ? 1 : 0);
        public static void SetControlCenterPath(string path) => Set(K_ControlCenterPath, path);
        public static void SetWizardPath(string path) => Set(K_WizardPath, path);

        /// <summary>
        /// The key is opened and disposed on each call. A missing key or value returns the
        /// fallback. Non-string values go through ToString, so a DWORD 3000 reads as "3000".
        /// </summary>
        public static string Get(string key, string fallback = "")
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RootKey);
                return k?.GetValue(key)?.ToString() ?? fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Accepts either a DWORD or a numeric string: "8080" parses to 8080, while "abc" or a
        /// missing value returns the fallback.
        /// </summary>
        public static int GetInt(string key, int fallback = 0)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RootKey);
                var v = k?.GetValue(key);
                return v is int i ? i : (int.TryParse(v?.ToString(), out int r) ? r : fallback);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// A null value is stored as an empty string of kind REG_SZ.
        /// </summary>
        public static void Set(string key, string value)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RootKey);
                k?.SetValue(key, value ?? "", Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// Always written as REG_DWORD, which GetInt reads back directly through its int branch.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RootKey);
                k?.SetValue(key, value, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Gets the LAN IP address used by the server. Falls back to auto-detection if not set.
        /// </summary>
        public static string? GetLanIp()
        {
            var stored = Get(K_LanIp, "");
            if (!string.IsNullOrWhiteSpace(stored) && stored != "127.0.0.1")
                return stored;

            try
            {
                // Scans adapters in enumeration order, skipping any that are down or loopback, and
                // returns the first IPv4 unicast address that is neither link-local (169.254
                // prefix) nor loopback. With several adapters, the order decides the result. An
                // exception ends the scan and the method returns null.
                foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus != OperationalStatus.Up) continue;
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = addr.Address.ToString();
                        if (!ip.StartsWith("169.254") && ip != "127.0.0.1")
                            return ip;
                    }
                }
            }
            catch { }

            // Null means no usable address was found; GetLanWebsiteUrl passes it on.
            return null;
        }

        /// <summary>
        /// Gets the local website URL using the configured port.
        /// </summary>
        public static string GetLocalWebsiteUrl()
        {
            var port = GetWebsitePort();
            return port == 80 ? "http://127.0.0.1" : $"http://127.0.0.1:{port}";
        }

        /// <summary>
        /// Gets the LAN website URL using the configured port.
        /// </summary>
        public static string? GetLanWebsiteUrl()
        {
            var lanIp = GetLanIp();
            if (lanIp is null) return null;
            var port = GetWebsitePort();
            // Same port rule as GetLocalWebsiteUrl, but with the detected or stored LAN address as
            // the host.
            return port == 80 ? $"http://{lanIp}" : $"http://{lanIp}:{port}";
        }
    }

}

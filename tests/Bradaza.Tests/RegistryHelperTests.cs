/*
 * Checks the settings store against the real current-user registry: values written and read back,
 * fallbacks for missing or unreadable values, protected storage of the SQL password, and how
 * website URLs are built. The constructor wipes the key before every fact, because xUnit creates a
 * new class instance per test, so each assertion about a fallback sees an empty store.
 */
using Bradaza.Shared;
using Microsoft.Win32;
using Xunit;

namespace Bradaza.Tests
{
    /// <summary>
    /// The settings rules that the wizard rests on, through the real registry and ProtectedData.
    /// Every test starts from a deleted HKCU\SOFTWARE\Bradaza.
    /// </summary>
    public class RegistryHelperTests
    {
        public RegistryHelperTests()
        {
            // Passing false lets the very first test run, when the key does not exist yet, go
            // ahead without an exception.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Bradaza", throwOnMissingSubKey: false);
        }

        [Fact]
        public void SetServerIp_StoresTheSameAddressForTheLauncher()
        {
            RegistryHelper.SetServerIp("203.0.113.7");

            Assert.Equal("203.0.113.7", RegistryHelper.GetServerIp());
            // One call must fill two values, the one the wizard reads and the launcher's own, with
            // the same address.
            Assert.Equal("203.0.113.7", RegistryHelper.Get(RegistryHelper.K_LauncherServerIp));
        }

        [Fact]
        public void SqlPassword_IsStoredProtectedAndReadBack()
        {
            RegistryHelper.SetSqlPassword("s3cret!");
            var stored = RegistryHelper.Get(RegistryHelper.K_SqlPassword);
            // The stored text must be non-empty and not hold the plain password, so a reader of
            // the registry sees only the protected form.
            Assert.NotEqual("", stored);
            Assert.DoesNotContain("s3cret!", stored);
            Assert.Equal("s3cret!", RegistryHelper.GetSqlPassword());

            // An empty password is stored as "" rather than protected, so Get returns "" and not
            // the "unset" fallback.
            RegistryHelper.SetSqlPassword("");
            Assert.Equal("", RegistryHelper.Get(RegistryHelper.K_SqlPassword, "unset"));
            Assert.Equal("", RegistryHelper.GetSqlPassword());

            // A value that cannot be decoded must read back as "" instead of throwing.
            RegistryHelper.Set(RegistryHelper.K_SqlPassword, "not base64!");
            Assert.Equal("", RegistryHelper.GetSqlPassword());
        }

        [Fact]
        public void SetupComplete_FollowsTheFlag()
        {
            Assert.False(RegistryHelper.IsSetupComplete());
            RegistryHelper.SetSetupComplete(true);
            Assert.True(RegistryHelper.IsSetupComplete());
            RegistryHelper.SetSetupComplete(false);
            Assert.False(RegistryHelper.IsSetupComplete());
        }

        [Fact]
        public void MissingValues_GiveFallbacks_AndInstallRootDecidesFirstRun()
        {
            Assert.Equal(@"C:\Bradaza", RegistryHelper.GetInstallRoot());
            Assert.Equal(3000, RegistryHelper.GetWebsitePort());
            Assert.True(RegistryHelper.IsFirstRun());

            RegistryHelper.SetSqlUser("");
            Assert.Equal("", RegistryHelper.Get(RegistryHelper.K_SqlUser, "fallback"));

            // A no-break space: Mono's registry reads a value of plain spaces back as "".
            RegistryHelper.SetInstallRoot("\u00A0");
            // An install root that holds only blank characters still counts as not set.
            Assert.True(RegistryHelper.IsFirstRun());
            RegistryHelper.SetInstallRoot(@"D:\Games\Bradaza");
            Assert.False(RegistryHelper.IsFirstRun());

            RegistryHelper.Set(RegistryHelper.K_WebsitePort, "8080");
            Assert.Equal(8080, RegistryHelper.GetWebsitePort());
            RegistryHelper.Set(RegistryHelper.K_WebsitePort, "eighty");
            // A port that does not parse falls back to 3000, the same as a missing one.
            Assert.Equal(3000, RegistryHelper.GetWebsitePort());
        }

        [Fact]
        public void WebsiteUrls_LeaveOutPort80_AndAppendAnyOther()
        {
            RegistryHelper.Set(RegistryHelper.K_LanIp, "192.168.1.50");

            RegistryHelper.SetWebsitePort(80);
            Assert.Equal("http://127.0.0.1", RegistryHelper.GetLocalWebsiteUrl());
            Assert.Equal("http://192.168.1.50", RegistryHelper.GetLanWebsiteUrl());

            RegistryHelper.SetWebsitePort(8080);
            Assert.Equal("http://127.0.0.1:8080", RegistryHelper.GetLocalWebsiteUrl());
            Assert.Equal("http://192.168.1.50:8080", RegistryHelper.GetLanWebsiteUrl());
        }

        [Fact]
        public void GetLanIp_ReturnsAStoredAddress_ButNeverAStoredLoopback()
        {
            RegistryHelper.Set(RegistryHelper.K_LanIp, "10.20.30.40");
            Assert.Equal("10.20.30.40", RegistryHelper.GetLanIp());

            RegistryHelper.Set(RegistryHelper.K_LanIp, "127.0.0.1");
            // Only the loopback value is asserted against, so the test accepts any other address.
            Assert.NotEqual("127.0.0.1", RegistryHelper.GetLanIp());
        }
    }
}

/*
 * Tests the MobileConnect license provider. They cover demo activation and expiry, rejection of
 * unlock codes, formatting of the registration number, and rewriting of older license files into
 * the current XML form. Each test builds a provider over a fresh temporary path, using the license
 * server and registration provider held by AppInstance, so registration numbers can be compared
 * directly. Link is a shared helper that adds or removes an address on the loopback device and
 * blocks until the sync monitor reports the change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MobileConnect.Core;
using SELVEREN.Common.Licensing;
using Util;
using Xunit;

namespace MobileConnect.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Every provider shares AppInstance's registration provider, so the registration number a
        /// test reads matches the one the provider writes.
        /// </summary>
        static MobileConnectLicenseProvider Provider(string file)
        {
            return new MobileConnectLicenseProvider(file, AppInstance.LicenseServer, AppInstance.RegistrationProvider);
        }

        static string TempFile()
        {
            // A new GUID name means the file does not exist yet, which the first test relies on
            // when it expects no stored license.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
        }

        [Fact]
        public void DemoLicenceIsStoredAndExpires()
        {
            string file = TempFile();
            var provider = Provider(file);
            Assert.Null(provider.GetStoredLicense());

            provider.ActivateDemoLicense();
            MobileConnectLicense license = provider.GetStoredLicense();
            Assert.Contains("<MobileConnectLicense xmlns=", File.ReadAllText(file));
            Assert.Equal(AppInstance.RegistrationProvider.GetRegistrationNumber(), license.RegistrationNumber);
            // A demo runs eight days counted from midnight today, not from the moment of
            // activation.
            Assert.Equal(DateTime.Today.AddDays(8), license.Expiration);
            // A demo license is recognised as a demo and is not valid, yet it is also not expired.
            Assert.True(provider.IsLicenseDemo(license));
            Assert.False(provider.IsLicenseValid(license));
            Assert.False(provider.IsLicenseExpired(license));

            // An expiration one second in the past counts as expired, while a null expiration
            // never does.
            license.Expiration = DateTime.Now.AddSeconds(-1);
            Assert.True(provider.IsLicenseExpired(license));
            license.Expiration = null;
            Assert.False(provider.IsLicenseExpired(license));
        }

        [Fact]
        public void UnlockCodesAreCheckedAgainstTheRegistrationNumber()
        {
            string file = TempFile();
            var provider = Provider(file);
            var license = new MobileConnectLicense { SerialNumber = Config.LicenseDefaultSerialNumber };
            // An arbitrary 24-character code is refused with InvalidUnlockCode, and a refused
            // activation writes no file.
            Assert.Equal(ActivationResult.InvalidUnlockCode, provider.ActivateLicense(license, "0123456789ABCDEF01234567", null));
            Assert.False(File.Exists(file));
            // An empty code throws instead of returning an ActivationResult.
            Assert.Throws<ArgumentNullException>(() => provider.ActivateLicense(license, "", null));

            string registration = AppInstance.RegistrationProvider.GetRegistrationNumber();
            // The formatted number is split into groups after characters 4, 8 and 12, for example
            // ABCDEFGHIJKLMNOP becomes ABCD-EFGH-IJKL-MNOP; anything past 12 characters stays in
            // the last group.
            Assert.Equal(registration.Substring(0, 4) + "-" + registration.Substring(4, 4) + "-" + registration.Substring(8, 4) + "-" + registration.Substring(12),
                AppInstance.RegistrationProvider.GetRegNumberFormatted());
            // The six-character string JSMC12 comes back unchanged.
            Assert.Equal("JSMC12", "JSMC12".ToRegNumberFormatted());

            // Reading the provision with nothing stored gives NotLicensed and also writes the
            // file, which then carries the registration number.
            LicenseProvision<MobileConnectLicense> provision = provider.GetStoredLicenseProvision();
            Assert.Equal(LicenseState.NotLicensed, provision.LicenseState);
            Assert.Equal(registration, provision.RegistrationNumber);
            Assert.Contains("<registrationNumber>" + registration + "</registrationNumber>", File.ReadAllText(file));
        }

        [Theory]
        [InlineData("<License xmlns=\"http://old.example/license\">")]
        [InlineData("<IntuiTraceActivationInfo>")]
        public void OldLicenceFilesAreSanitized(string root)
        {
            string file = TempFile();
            // The closing tag has to match whichever legacy root element the case uses.
            string end = root.StartsWith("<License") ? "</License>" : "</IntuiTraceActivationInfo>";
            File.WriteAllText(file, "<?xml version=\"1.0\"?>" + root + "<serialNumber>42</serialNumber><unlockCode>CODE</unlockCode><registrationNumber>REG</registrationNumber>" + end);
            MobileConnectLicense license = Provider(file).GetStoredLicense();
            Assert.Equal("42", license.SerialNumber);
            Assert.Equal("CODE", license.UnlockCode);
            // Reading the legacy file rewrites it on disk with a MobileConnectLicense root in the
            // new namespace, dropping the old namespace.
            Assert.StartsWith("<?xml version=\"1.0\"?><MobileConnectLicense xmlns=\"http://www.", File.ReadAllText(file));
            Assert.DoesNotContain("old.example", File.ReadAllText(file));
        }

        /// <summary>
        /// Takes the USB address off the tests' loopback or puts it back (test.sh gives it a /16),
        /// then waits until the sync monitor has raised SyncEnd or SyncStart for it, so that no
        /// change is left over for a later test.
        /// </summary>
        public static bool Link(string action, string address)
        {
            var seen = new ManualResetEvent(false);
            EventHandler handler = (s, e) => seen.Set();
            // The handler is attached before ip runs so that a quickly raised event is not missed;
            // "add" waits for SyncStart and any other action waits for SyncEnd.
            if (action == "add") AppInstance.syncMonitor.SyncStart += handler;
            else AppInstance.syncMonitor.SyncEnd += handler;
            Process.Start("ip", "addr " + action + " " + address + "/16 dev lo").WaitForExit();
            // Returns false if no event arrives within ten seconds; both detaches are harmless
            // because only one handler was attached.
            bool result = seen.WaitOne(10000);
            AppInstance.syncMonitor.SyncStart -= handler;
            AppInstance.syncMonitor.SyncEnd -= handler;
            return result;
        }
    }
}

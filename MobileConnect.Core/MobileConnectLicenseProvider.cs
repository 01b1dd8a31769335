/*
 * A license provider for MobileConnectLicense that stores licenses in a local file. It treats an
 * incomplete stored license as missing and can write a demo license for this device. It also
 * checks a license's expiry, its unlock code against its registration number, and whether it is a
 * demo. Each check throws ArgumentException when given null.
 */
using SELVEREN.Common.Licensing;
using System;
using System.Security.Cryptography;

namespace MobileConnect.Core
{
    public class MobileConnectLicenseProvider : LocalLicenseProvider<MobileConnectLicense>
    {
        public IRegistrationProvider RegistrationProvider { get; private set; }

        public MobileConnectLicenseProvider(string licenseFilePath, LocalLicenseServer licenseServer, UniqueIdRegistrationProvider registrationProvider) : base(licenseFilePath, new LocalLicenseServer(), registrationProvider) { }

        public override MobileConnectLicense GetStoredLicense()
        {
            var license = base.GetStoredLicense();
            // A license missing its unlock code or registration number counts as no license, so
            // callers get null rather than a partial one.
            if (license == null || String.IsNullOrEmpty(license.UnlockCode) || String.IsNullOrEmpty(license.RegistrationNumber))
                return null;

            return license;
        }

        public void ActivateDemoLicense()
        {
            var demolicense = new MobileConnectLicense();

            demolicense.RegistrationNumber = AppInstance.RegistrationProvider.GetRegistrationNumber();
            demolicense.SerialNumber = Config.LicenseDefaultSerialNumber;
            demolicense.PartNumber = Config.LicenseDemoPartNumber;
            // Expiry is midnight eight days after today: activated at any time on day 0, it
            // expires at the start of day 8, giving the rest of today plus seven full days.
            demolicense.Expiration = DateTime.Today.AddDays(Config.LicenseDemoExpirationDays + 1);
            demolicense.UnlockCode = "DEMOMODE";
            SaveLicense(demolicense);
        }

        public bool IsLicenseExpired(MobileConnectLicense license)
        {
            if (license == null)
            {
                throw new ArgumentException("No License Data was provided for expiration check.");
            }

            DateTime expirationDate;
            // A license with no expiration never expires.
            if (license.Expiration == null)
                return false;
            else
                expirationDate = (DateTime)license.Expiration;

            DateTime today = DateTime.Now;
            // Compare returns zero or more from the expiration moment onward, so a license counts
            // as expired exactly at that moment.
            int isExpired = DateTime.Compare(today, expirationDate); // positive if today is after expiration date (License is expired)
            if (isExpired < 0)
                return false;

            return true;
        }

        public bool IsLicenseValid(MobileConnectLicense license)
        {
            if (license == null)
            {
                throw new ArgumentException("No License Data was provided for expiration check.");
            }

            return _registrationProvider.IsUnlockCodeValid(license.RegistrationNumber, license.UnlockCode);
        }

        public bool IsLicenseDemo(MobileConnectLicense license)
        {
            if (license == null)
            {
                throw new ArgumentException("No License Data was provided for expiration check.");
            }

            // Only the part number decides this; the serial number and unlock code are ignored.
            return license.PartNumber == Config.LicenseDemoPartNumber;
        }
    }
}

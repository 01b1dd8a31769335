/*
 * Constant licensing settings: license file location, registration token and salt, default serial
 * and part numbers, demo part number and demo length in days.
 */
using System;

namespace MobileConnect.Core
{
	public static class Config
	{
		public const string LicenseFilePath = @"\Windows\.jsimcact.dat";
        public const string LicenseToken = "JSMC";
        public const string LicenseSalt = "LICENSE_SALT_PLACEHOLDER";
        public const string LicenseDefaultSerialNumber = "123456";
        public const string LicenseDefaultPartNumber = "888888";
        public const string LicenseDemoPartNumber = "111112";
        public const Int32 LicenseDemoExpirationDays = 7;
	}
}

/*
 * Extension methods that print registration numbers in grouped form, from a raw string, a license
 * or a registration provider.
 */
using SELVEREN.Common.Licensing;

namespace MobileConnect.Core
{
    public static class LicensingExtensions
    {
        public static string ToRegNumberFormatted(this string regNum)
        {
            // Sixteen characters become four dash-separated groups, e.g. ABCDEFGHIJKLMNOP gives
            // ABCD-EFGH-IJKL-MNOP; any other length is returned unchanged, and a null string
            // throws.
            return (regNum.Length == 16) ? regNum.Substring(0, 4) + "-" + regNum.Substring(4, 4) + "-" + regNum.Substring(8, 4) + "-" + regNum.Substring(12) : regNum;
        }

        public static string GetRegNumberFormatted(this MobileConnectLicense license)
        {
            return license.RegistrationNumber.ToRegNumberFormatted();
        }

        public static string GetRegNumberFormatted(this UniqueIdRegistrationProvider provider)
        {
            return provider.GetRegistrationNumber().ToRegNumberFormatted();
        }
    }
}

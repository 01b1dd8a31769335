/*
 * States a stored licence can be in; the tests check this declared order.
 */
namespace SELVEREN.Common.Licensing
{
    public enum LicenseState
    {
        NotLicensed,
        InvalidSerialNumber,
        Expired,
        Active
    }
}

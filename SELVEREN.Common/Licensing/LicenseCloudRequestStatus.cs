/*
 * Status of one request to the licence server; the tests expect error code 1 to map to
 * SerialNumberIsBlank and an unknown code 99 to map to Error.
 */
namespace SELVEREN.Common.Licensing
{
    public enum LicenseCloudRequestStatus
    {
        NoError,
        Error,
        TimedOut,
        ServerUnavailable,
        NoSerialNumber,
        SerialNumberIsBlank,
        SerialNumberToBig,
        SerialNumberInvalid,
        SerialNumberNotValid,
        SerialNumberNotRegistered,
        SerialNumberNotActivatedForThisDevice,
        MissingRegistrationInfo
    }
}

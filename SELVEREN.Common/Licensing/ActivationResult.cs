/*
 * Outcomes of an activation attempt; the activation window treats only Success as done.
 */
namespace SELVEREN.Common.Licensing
{
    public enum ActivationResult
    {
        Success,
        InvalidSerialNumber,
        Error,
        MultipleActivations,
        InvalidUnlockCode,
        Expired
    }
}

/*
 * Supplies this device's registration number and checks an unlock code against it.
 */
namespace SELVEREN.Common.Licensing
{
    public interface IRegistrationProvider
    {
        string GetRegistrationNumber();

        bool IsUnlockCodeValid(string registrationNumber, string unlockCode);
    }
}

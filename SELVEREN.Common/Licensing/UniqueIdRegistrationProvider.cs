namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// The registration number is the token followed by the 12 hex digits of the device id, 16
    /// characters in all.
    /// </summary>
    public class UniqueIdRegistrationProvider : IRegistrationProvider
    {
        private readonly string _token;
        private readonly string _salt;

        public UniqueIdRegistrationProvider(string token, string salt)
        {
            _token = token;
            _salt = salt;
        }

        public string GetRegistrationNumber()
        {
            return _token + new WindowsCEIdGenerator().GetUniqueId(_salt).Replace("-", string.Empty);
        }

        public bool IsUnlockCodeValid(string registrationNumber, string unlockCode)
        {
            return ActivationValidator.IsUnlockCodeValid(registrationNumber, unlockCode);
        }
    }
}

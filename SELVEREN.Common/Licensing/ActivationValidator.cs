/*
 * Checks an activation code against a registration code by encrypting the registration code and
 * comparing pieces of the ciphertext.
 */
using System;

namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// Provide methods to validate that a key is right properly.
    /// </summary>
    public static class ActivationValidator
    {
        public static bool IsUnlockCodeValid(string registrationCode, string activationCode)
        {
            try
            {
                var crypto = new CryptoSharp();
                var encResult = crypto.Encrypt(registrationCode);
                string registration = crypto.Decrypt(encResult.Substring(0, 40) + activationCode);

                // Both conditions must hold: the activation code equals the ciphertext after its
                // first 40 characters, and those 40 characters joined with the activation code
                // decrypt back to the registration code. Any exception, such as Substring failing
                // on short ciphertext, yields false.
                return activationCode == encResult.Substring(40) && registration == registrationCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

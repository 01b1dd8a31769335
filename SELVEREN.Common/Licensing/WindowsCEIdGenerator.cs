/*
 * Builds a 14-character device identifier. The salt is encoded as UTF-16 and passed to
 * GetDeviceUniqueID in coredll.dll. The last twelve hex digits of the returned bytes are then
 * grouped with dashes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace SELVEREN.Common.Licensing
{
    public class WindowsCEIdGenerator
    {
        /// <summary>
        /// Size of the byte buffer handed to the native call, and also the number of hex digits
        /// kept in the result.
        /// </summary>
        private const int IdLength = 12;

        [DllImport("coredll.dll", EntryPoint = "GetDeviceUniqueID", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetDeviceUniqueID(byte[] applicationSalt, int applicationSaltSize, int idVersion, [In, Out] byte[] id, out uint idSize);

        public string GetUniqueId(string salt)
        {
            var result = new StringBuilder();

            var encoding = new UnicodeEncoding();
            var saltBa = encoding.GetBytes(salt);
            // UTF-16 uses two bytes per character, so fewer than 8 bytes means fewer than 4
            // characters, the minimum named in the message.
            if (saltBa.Length < 8)
            {
                const int minimumLength = 4;
                var validationError = String.Format("Unable to use application salt. The application salt string must be at least {0} characters in length", minimumLength);

                throw new ArgumentException(validationError, salt);
            }

            var id = new byte[IdLength];
            uint idSize;
            try
            {
                idSize = (uint)id.Length;
                GetDeviceUniqueID(saltBa, saltBa.Length, 1, id, out idSize);
            }
            catch (Win32Exception)
            {
                throw;
            }

            // Each byte becomes two hex digits, so 12 bytes give 24 characters once the dashes
            // BitConverter puts between bytes are removed.
            result.Append(BitConverter.ToString(id));
            result = result.Replace("-", String.Empty);

            if (result.Length < IdLength)
            {
                throw new Exception(String.Format("Unable to obtain registration code with length of {0} characters", IdLength));
            }

            // Keeps the last 12 hex digits, then inserts dashes at index 4 and at index 9, which
            // counts the first dash, so "0A1B2C3D4E5F" becomes "0A1B-2C3D-4E5F".
            var ret = result.ToString().Substring(result.Length - IdLength, IdLength);
            ret = ret.Insert(4, "-");
            ret = ret.Insert(9, "-");

            return ret;
        }
    }
}

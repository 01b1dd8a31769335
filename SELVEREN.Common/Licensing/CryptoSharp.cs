/*
 * Encrypts 16-character strings with DES into 48-digit hex text and decrypts that text back, and
 * also packs a 4-digit hex level into an unlock code. Encrypt and Decrypt share the static Bytes
 * as both key and IV, so Decrypt can only recover text encrypted with the same bytes.
 * EmbedLevelIntoUnlockCode interleaves the level digits into the key at positions set by a random
 * interval and appends that interval as a final hex digit. TryExtractUnlockCodeAndLevel reads that
 * digit back, replays the same position sequence and splits the characters apart again. The
 * instance fields only hold the last input and output of Encrypt or Decrypt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SELVEREN.Common.Licensing {
    /// <summary>
    /// this class is used to encrypt or decrypt strings, its a wrapper around the c#.net cryptographyclasses
    /// and its use is simplified 
    /// ie 
    /// encrypting just create a new instance then call the encrypt function with the string to encrypt
    /// decrypting is similar, but call the decrypt function with the string to decrypt
    /// </summary>
    public class CryptoSharp {
        #region Fields
        /// <summary>
        /// Used both as the DES key and as the initialization vector in Encrypt and Decrypt.
        /// </summary>
        private static readonly byte[] Bytes = Encoding.ASCII.GetBytes ( "KEY_HERE" );

        /// <summary>
        /// After Encrypt this holds the Base64 form of the cipher bytes; after Decrypt it holds the
        /// decrypted plain text.
        /// </summary>
        private string _cryptedString;
        private string _originalString;

        /// <summary>
        /// 16 one-byte characters pad to 24 cipher bytes, which print as 48 hex digits.
        /// </summary>
        public const int DecryptionHexKeyLength = 16 * 3;
        public const int TextToEncryptLength = 16;
        /// <summary>
        /// Stripped from keys by TryExtractUnlockCodeAndLevel before parsing, so callers may
        /// display keys split by this separator.
        /// </summary>
        public const string SEPARATOR = " - ";
        #endregion

        #region Constructors
        /// <summary>
        /// public constructor
        /// </summary>
        public CryptoSharp () {
            _originalString = "";
            _cryptedString = "";
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns the cipher bytes as uppercase hex, two digits per byte; throws for null or empty
        /// text and for any length other than 16.
        /// </summary>
        public string Encrypt ( string textToEncrypt ) {
            _originalString = textToEncrypt;

            if ( string.IsNullOrEmpty ( _originalString ) ) {
                throw new InvalidOperationException ( "The string which needs to be encrypted cannot be null." );
            }

            if ( textToEncrypt.Length != TextToEncryptLength ) {
                throw new ArgumentOutOfRangeException ( "The string must be exactly " + TextToEncryptLength + " characters long." );
            }

            var cryptoProvider = new DESCryptoServiceProvider ();
            var memoryStream = new MemoryStream ();
            // Writer output goes through the DES encryptor into the memory stream; the streams are
            // not disposed here, which keeps the memory stream readable below.
            var cryptoStream = new CryptoStream ( memoryStream, cryptoProvider.CreateEncryptor ( Bytes, Bytes ), CryptoStreamMode.Write );
            var writer = new StreamWriter ( cryptoStream );
            writer.Write ( _originalString );
            writer.Flush ();

            // Flushing the writer first pushes all characters into the crypto stream, then
            // FlushFinalBlock adds padding and writes the last block; 16 ASCII characters give 16
            // bytes plus a full 8-byte padding block, 24 bytes in all.
            cryptoStream.FlushFinalBlock ();
            writer.Flush ();

            // GetBuffer may be larger than the written data, so Length bounds both conversions to
            // the actual cipher bytes.
            _cryptedString = Convert.ToBase64String ( memoryStream.GetBuffer (), 0, ( int ) memoryStream.Length );

            string crypted = ByteArrayToHexString ( memoryStream.GetBuffer (), ( int ) memoryStream.Length );

            return crypted;
        }

        /// <summary>
        /// Builds twelve characters from the key and the level written as four hex digits, then
        /// appends one hex digit for interval - 1. Worked with interval 3: i=0 takes a key char;
        /// i=1 (1 % 3 == 1), i=2 (sum 3), i=3 (sum 6) and i=4 (4 % 3 == 1) take level digits; later
        /// steps take key chars, giving K L L L L, seven more key chars, then "2".
        /// </summary>
        public static string EmbedLevelIntoUnlockCode ( string shorterKey, int levelToEmbed ) {
            var rnd = new Random ( Environment.TickCount );
            // Interval falls in 1..15, so interval - 1 is 0..14 and always fits the single hex
            // digit appended at the end. Seeding from TickCount means calls within the same tick
            // pick the same interval.
            int interval = rnd.Next ( 1, TextToEncryptLength );
            string levelString = levelToEmbed.ToString ( "X4" );
            string extendedKey = string.Empty;

            int sum = 0;

            int interval_append_level_current = 0;
            int key_append_level_current = 0;

            // The loop stops once 12 characters are taken in total; a step that takes neither a
            // level nor a key character still advances i and sum.
            for ( int i = 0; interval_append_level_current + key_append_level_current < 12; i++ ) {
                sum += i;
                // A step takes a level digit when the running sum of step indexes, or the step
                // index itself, falls on the interval; the first step (i = 0) never takes one.
                if ( i > 0 && ( sum % interval == 0 || i % interval == 1 ) && interval_append_level_current < levelString.Length ) {
                    extendedKey += levelString [ interval_append_level_current ];
                    interval_append_level_current++;
                } else if ( key_append_level_current < shorterKey.Length ) {
                    extendedKey += shorterKey [ key_append_level_current ];
                    key_append_level_current++;
                }
            }

            return extendedKey + ( interval - 1 ).ToString ( "X1" );
        }

        /// <summary>
        /// Reverses EmbedLevelIntoUnlockCode: returns true with up to eight code characters and the
        /// parsed level, or false with null and -1 when the key cannot be parsed.
        /// </summary>
        public static bool TryExtractUnlockCodeAndLevel ( string key, out string unlockCode, out int level ) {
            key = key.Replace ( SEPARATOR, String.Empty );
            try {
                // The last character is the hex digit written by the embed step, so adding 1
                // restores the interval; a non-hex character throws and lands in the catch.
                int interval = int.Parse ( key [ key.Length - 1 ].ToString ( CultureInfo.InvariantCulture ), NumberStyles.HexNumber ) + 1;

                int sum = 0;
                int i = 0;

                var unlockCodeBuilder = new StringBuilder ();
                var levelBuilder = new StringBuilder ();

                int nonZeroed = 0;
                // nonZeroed replays the embed loop's step index and running sum, while i counts
                // only consumed characters, mirroring how the embed loop placed level and key
                // characters.
                while ( i < 12 ){
                    sum += nonZeroed;
                    if ( nonZeroed > 0 && ( sum % interval == 0 || nonZeroed % interval == 1 ) && levelBuilder.Length < 4 ) {
                        levelBuilder.Append ( key [ i ] );
                        i++;
                    } else if ( unlockCodeBuilder.Length < 8 ) {
                        unlockCodeBuilder.Append ( key [ i ] );
                        i++;
                    } else if ( nonZeroed > 255 ) {
                        unlockCode = null;
                        level = -1;
                        return false;
                    }

                    nonZeroed++;
                }

                unlockCode = unlockCodeBuilder.ToString ();
                // The four collected hex digits give the level; for example "00C8" parses to 200.
                level = int.Parse ( levelBuilder.ToString (), NumberStyles.HexNumber );
                return true;
            } catch ( Exception ) {
                unlockCode = null;
                level = -1;
                return false;
            }
        }

        /// <summary>
        /// Takes exactly 48 hex digits, decrypts them with the same key and IV as Encrypt and
        /// returns the plain text; throws for null, empty or wrong-length input.
        /// </summary>
        public string Decrypt ( string hexToDecrypt ) {
            _originalString = hexToDecrypt;

            if ( string.IsNullOrEmpty ( _originalString ) ) {
                throw new InvalidOperationException ( "The string which needs to be decrypted cannot be null." );
            }

            if ( _originalString.Length != DecryptionHexKeyLength ) {
                throw new ArgumentOutOfRangeException ( "The string which needs to be decrypted must be exactly " + DecryptionHexKeyLength + " in length." );
            }

            byte[] cryptedBytes = HexStringToByteArray ( _originalString );

            // The round trip through Base64 yields the same bytes that HexStringToByteArray
            // produced.
            _originalString = Convert.ToBase64String ( cryptedBytes, 0, cryptedBytes.Length );

            var cryptoProvider = new DESCryptoServiceProvider ();
            var memoryStream = new MemoryStream ( Convert.FromBase64String ( _originalString ) );
            // ReadToEnd pulls all bytes through the DES decryptor, which also strips the padding
            // Encrypt added.
            var cryptoStream = new CryptoStream ( memoryStream, cryptoProvider.CreateDecryptor ( Bytes, Bytes ), CryptoStreamMode.Read );
            var reader = new StreamReader ( cryptoStream );
            _cryptedString = reader.ReadToEnd ();

            return _cryptedString;
        }

        private static byte[] HexStringToByteArray ( string hexString ) {
            // Each two hex digits become one byte, for example "4F" gives 0x4F; Decrypt's length
            // check keeps the input even so c + 1 stays in range.
            var cryptedBytes = new byte[hexString.Length / 2];
            for ( int c = 0; c < hexString.Length; c = c + 2 ) {
                cryptedBytes [ c / 2 ] = byte.Parse ( hexString [ c ] + hexString [ c + 1 ].ToString (), NumberStyles.HexNumber );
            }

            return cryptedBytes;
        }

        private static string ByteArrayToHexString ( byte[] bytes, int length ) {
            var strbuilder = new StringBuilder ( length );
            for ( int c = 0; c < length; c++ ) {
                // Each byte prints as two uppercase hex digits, for example 10 becomes "0A", so
                // the output is always twice length characters.
                strbuilder.Append ( string.Format ( "{0:X2}", bytes [ c ] ) );
            }

            return strbuilder.ToString ();
        }
        #endregion
    }
}

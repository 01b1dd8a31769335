/*
 * Computes SHA-1 digests either of one file or of the combined contents of every file in a
 * directory. GetDirectoryHash validates the path, gathers file paths (through GetAllFiles when
 * recursive), sorts them and passes them to GetHashOfFiles. GetHashOfFiles streams each file
 * through a single SHA-1 instance and finishes with the fixed _salt block. GetFileHash hashes one
 * file directly without the salt, so its result differs from the directory hash of a folder
 * holding only that file. Only file contents feed the directory digest; paths and names do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SELVEREN.Common.IO {
    public static class FileIntegrity {
        #region Fields
        /// <summary>
        /// Size of the reusable read buffer; it only bounds how much of a file is read per call and
        /// does not change the resulting hash.
        /// </summary>
        private const int BUFFER_LENGTH = 2000;
        /// <summary>
        /// Fed as the final block of every directory hash, so changing these bytes changes every
        /// directory digest produced from then on.
        /// </summary>
        private readonly static byte[] _salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        #endregion
        #region APIs

        /// <summary>
        /// Returns null rather than a hash when no files are found (in recursive mode, none
        /// anywhere below the directory); throws for a null or empty name or a missing directory.
        /// </summary>
        public static byte[] GetDirectoryHash ( string directoryName, bool recursive ) {
            if ( string.IsNullOrEmpty ( directoryName ) ) {
                throw new ArgumentNullException ( "directoryName" );
            }

            if ( !Directory.Exists ( directoryName ) ) {
                throw new ArgumentException ( "The file doesn't exist.", "directoryName" );
            }

            var files = new List<string> ();
            // Non-recursive mode takes only the files directly inside the directory;
            // subdirectories are ignored.
            if ( recursive ) {
                GetAllFiles ( directoryName, files );
            } else {
                String[] directoryFiles = Directory.GetFiles ( directoryName );
                files.AddRange ( directoryFiles.ToList () );
            }

            if ( files.Count == 0 ) {
                return null;
            }

            // The hash depends on the order files are fed in, so sorting case-insensitively gives
            // an order that does not depend on how the file system lists entries; for example
            // "b.txt" and "A.txt" are hashed as A.txt then b.txt.
            files.Sort ( ( a, b ) => {
                return string.Compare ( a, b, true );
            } );

            return GetHashOfFiles ( files );
        }

        /// <summary>
        /// Hashes the file's bytes alone with a fresh SHA-1 instance; the stream is opened with
        /// read sharing so other readers are not blocked while hashing.
        /// </summary>
        public static byte[] GetFileHash ( string fileName ) {
            if ( string.IsNullOrEmpty ( fileName ) ) {
                throw new ArgumentNullException ( "fileName" );
            }

            if ( !File.Exists ( fileName ) ) {
                throw new ArgumentException ( "The file doesn't exist.", "fileName" );
            }

            using ( var fileStream = new FileStream ( fileName, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider ();
                return sha1.ComputeHash ( fileStream );
            }
        }


        /// <summary>
        /// Concatenates the contents of all files, in the given order, into one running SHA-1
        /// state; TransformBlock updates the state without finishing it, so the final call must
        /// come after the loop.
        /// </summary>
        private static byte[] GetHashOfFiles ( IEnumerable<string> files ) {
            var sha1 = new SHA1CryptoServiceProvider ();
            sha1.Initialize ();

            var allBytes = new byte[BUFFER_LENGTH];

            foreach ( string file in files ) {
                using ( var fileStream = new FileStream ( file, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
                    int bytesRead;
                    // A zero-byte read marks end of file; only bytesRead bytes are hashed, so the
                    // stale tail of the buffer from an earlier read never enters the digest.
                    while ( ( bytesRead = fileStream.Read ( allBytes, 0, BUFFER_LENGTH ) ) > 0 ) {
                        sha1.TransformBlock ( allBytes, 0, bytesRead, allBytes, 0 );
                    }
                }
            }

            // Finishing with the salt closes the hash; sha1.Hash is only valid after
            // TransformFinalBlock.
            sha1.TransformFinalBlock ( _salt, 0, _salt.Length );
            return sha1.Hash;
        }

        /// <summary>
        /// Depth-first walk that appends a directory's own files before descending into each
        /// subdirectory; the caller sorts the list afterwards, so the walk order does not affect
        /// the hash.
        /// </summary>
        private static void GetAllFiles ( string directoryName, List<string> allFiles ) {
            String[] files = Directory.GetFiles ( directoryName );
            allFiles.AddRange ( files );
            String[] directories = Directory.GetDirectories ( directoryName );
            foreach ( string directory in directories ) {
                GetAllFiles ( directory, allFiles );
            }
        }
        #endregion
    }
}

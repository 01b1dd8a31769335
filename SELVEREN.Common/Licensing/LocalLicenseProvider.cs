using System;
using System.IO;
using System.Xml;

namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// This is a version of the LicenseProvider class that just saves the license to a local file. Use this in conjunction with the LocalLicenseServer class
    /// to avoid bundling the http server code, if desired.
    /// </summary>
    /// <typeparam name="T">Type of license, inherits from License.</typeparam>
    public class LocalLicenseProvider<T> : LicenseProvider<T> where T : License, new()
    {
        #region Constructors

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="licenseFilePath">Path and file name to save license to. This should be a hidden file or you may need to give the user privileges so that this can 
        /// be accessed normally, without admin privileges.</param>
        /// <param name="licenseCloud">Our license cloud.</param>
        public LocalLicenseProvider(string licenseFilePath, ILicenseCloud licenseCloud, IRegistrationProvider registrationProvider)
            : base(licenseCloud, registrationProvider)
        {
            // An empty path throws ArgumentNullException as well as a null one.
            if (string.IsNullOrEmpty(licenseFilePath))
                throw new ArgumentNullException("licenseFilePath");

            _licenseFilePath = licenseFilePath;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Get the stored license.
        /// </summary>
        /// <returns>Stored license.</returns>
        public override T GetStoredLicense()
        {
            if (File.Exists(_licenseFilePath))
            {
                try
                {
                    // This instance exists only to run Sanitize on the file before it is
                    // deserialized.
                    var license = new T();
                    license.Sanitize(_licenseFilePath);

                    using (var reader = new StreamReader(_licenseFilePath))
                    {
                        // A locked, unreadable or malformed file gives null, which callers treat
                        // as no stored license.
                        return Serializer.Deserialize(reader);
                    }
                }
                catch (IOException)
                {
                    return null;
                }
                catch (XmlException)
                {
                    return null;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Save the license.
        /// </summary>
        /// <param name="license">License to save.</param>
        public override void SaveLicense(T license)
        {
            string directoryPath = Path.GetDirectoryName(_licenseFilePath);

            // A bare file name has no directory part and is written relative to the current
            // directory.
            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Null namespaces leave the serializer's default namespace output.
            var namespaces = license.GetXmlNamespaces();

            if (namespaces == null)
            {
                Serializer.Serialize(_licenseFilePath, license);
            }
            else
            {
                Serializer.Serialize(_licenseFilePath, license, namespaces);
            }

            if (File.Exists(_licenseFilePath))
            {
                var fileInfo = new FileInfo(_licenseFilePath);
                // Hidden is added after every save; other attributes are kept as they are.
                fileInfo.Attributes |= FileAttributes.Hidden;
            }
        }

        #endregion

        #region Fields

        private readonly string _licenseFilePath;

        #endregion
    }
}

using System;
using System.Xml;

namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// This is a version of the LicenseServer class that does not connect to the internet. You could use this if you have custom licensing that 
    /// always works offline, and you don't want to bundle in our http server code.
    /// </summary>
    public class LocalLicenseServer : ILicenseCloud
    {
        #region Public Methods

        /// <summary>
        /// Activate the license.
        /// </summary>
        /// <param name="license">License to activate.</param>
        /// <param name="registrationNumber">Registration number of license.</param>
        /// <param name="version">Version requesting license.</param>
        /// <returns>The activate license response.</returns>
        public LicenseResponse ActivateLicense(License license,
                                               string registrationNumber,
                                               Version version)
        {
            // No request is made; callers get null in place of a response.
            return null;
        }

        /// <summary>
        /// Ask server for license info.
        /// </summary>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="registrationNumber">Registration number.</param>
        /// <returns>Response from server.</returns>
        public LicenseResponse GetLicenseInfoFromServer(string serialNumber, string registrationNumber)
        {
            // No request is made; callers get null in place of a response.
            return null;
        }

        #endregion

        /// <summary>
        /// Same mapping as LicenseServer.FindErrorInResponse, so keep the two switches in step when
        /// codes change. It never returns null, and input that is not XML throws.
        /// </summary>
        public static LicenseCloudRequestStatus? FindErrorInResponse(string serverResponse)
        {
            using (XmlReader xmlReader = XmlReader.Create(new System.IO.StringReader(serverResponse)))
            {

                // note that even if no error is found, we still return a status of "NoError"

                if (!xmlReader.EOF && xmlReader.ReadToFollowing("error"))
                {
                    if (xmlReader.ReadToDescendant("errorcode"))
                    {
                        int errorCode = xmlReader.ReadElementContentAsInt();

                        switch (errorCode)
                        {
                            case 1:
                                return LicenseCloudRequestStatus.SerialNumberIsBlank;
                            case 2:
                                return LicenseCloudRequestStatus.SerialNumberToBig;
                            case 3:
                                return LicenseCloudRequestStatus.SerialNumberInvalid; // unknown serial error, but assume it is serial number error
                            case 4:
                                return LicenseCloudRequestStatus.SerialNumberNotRegistered;
                            case 6:
                                return LicenseCloudRequestStatus.SerialNumberNotActivatedForThisDevice;
                            case 28:
                                return LicenseCloudRequestStatus.SerialNumberToBig;
                            case 32:
                                return LicenseCloudRequestStatus.SerialNumberInvalid;
                            default:
                                // Both ends are excluded, so codes 7 to 14 and 33 map to
                                // MissingRegistrationInfo.
                                if ((errorCode > 6 && errorCode < 15) || errorCode == 33)
                                {
                                    return LicenseCloudRequestStatus.MissingRegistrationInfo;
                                }

                                // unknown error
                                return LicenseCloudRequestStatus.Error;

                        }
                    }
                }

                return LicenseCloudRequestStatus.NoError;
            }
        }

        #region Properties

        /// <summary>
        /// How many times to retry if there is an error.
        /// </summary>
        public int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// Timeout in milliseconds.
        /// </summary>
        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        #endregion

        #region Fields

        private int _retryCount;
        private int _timeout;

        #endregion
    }
}

/*
 * Talks to the remote licensing service over HTTP. Each public call posts form data through the
 * injected IHttpServer, maps the reply's error code to a LicenseCloudRequestStatus and wraps the
 * result in a LicenseResponse. PostToServer owns the retry loop and reads the RetryCount and
 * Timeout properties, so changing those before a call changes how many attempts it makes and how
 * long each may take. FindErrorInResponse is public and static, so LicenseResponse reuses the same
 * code-to-status mapping.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using SELVEREN.Common.Web;

namespace SELVEREN.Common.Licensing
{
    public class LicenseServer : ILicenseCloud
    {
        #region Constructors

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="httpServer">Http server implementation.</param>
        public LicenseServer(IHttpServer httpServer)
        {
            if (httpServer == null)
                throw new ArgumentNullException("httpServer");

            _httpServer = httpServer;

            // By default each request gets up to three attempts, and each attempt is given the
            // 5000 milliseconds that are passed to IHttpServer.PostData.
            RetryCount = 3;
            Timeout = 5000;
        }

        #endregion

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
            // A null license is not rejected here; it reaches license.SerialNumber below and
            // throws NullReferenceException.
            LicenseCloudRequestResult requestResult = PostLicenseActivationToServer(license, registrationNumber, version);
       
            // Constructing the response parses the reply, so this can throw
            // LicenseResponseException when the reply is not XML.
            var licenseResponse = new LicenseResponse(requestResult, license.SerialNumber, registrationNumber);
            return licenseResponse;
        }
        
        /// <summary>
        /// Ask server for license info.
        /// </summary>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="registrationNumber">Registration number.</param>
        /// <returns>Response from server.</returns>
        public LicenseResponse GetLicenseInfoFromServer(string serialNumber, string registrationNumber)
        {
            // Checks from this method always use the production source, so the devmode flag is
            // never added on this path.
            LicenseCloudRequestResult requestResult = PostLicenseCheckToServer(serialNumber, registrationNumber, LicenseSource.Production);

            var licenseResponse = new LicenseResponse(requestResult, serialNumber, registrationNumber);
            return licenseResponse;
        }

        /// <summary>
        /// Scans for the first error element, reads its errorcode child as an integer and maps it:
        /// 1 is blank, 2 and 28 are too big, 3 and 32 are invalid, 4 is not registered, 6 is not
        /// activated for this device, 7 through 14 and 33 are missing registration info, and
        /// anything else is a generic Error. For example, errorcode 9 falls to the default branch,
        /// passes 6 &lt; 9 &lt; 15 and returns MissingRegistrationInfo, while 5 or 15 returns
        /// Error.
        /// </summary>
        public static LicenseCloudRequestStatus? FindErrorInResponse(string serverResponse)
        {
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(serverResponse)))
            {

                // note that even if no error is found, we still return a status of "NoError"

                if (!xmlReader.EOF && xmlReader.ReadToFollowing("error"))
                {
                    if (xmlReader.ReadToDescendant("errorcode"))
                    {
                        // ReadElementContentAsInt throws if the content is not an integer, and
                        // XmlReader throws on text that is not well-formed XML, so in those cases
                        // callers get an exception rather than a status.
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

        #endregion

        #region Private Methods

        /// <summary>
        /// The registration number must have at least 16 characters, or Substring throws
        /// ArgumentOutOfRangeException before anything is posted.
        /// </summary>
        private LicenseCloudRequestResult PostLicenseActivationToServer(License license, string registationNumber, Version version)
        {
            var part1 = registationNumber.Substring(0, 4);
            var part2 = registationNumber.Substring(4, 4);
            var part3 = registationNumber.Substring(8, 4);
            var part4 = registationNumber.Substring(12, 4);

            var urlBuilder = new StringBuilder(); 
            return PostToServer(ActivateUrl, urlBuilder.ToString());
        }

        private LicenseCloudRequestResult PostPluginLicenseActivationToServer(
            string serial, 
            string registration,
            string pluginSerial,
            string pluginRegistration)
        {
            var part1 = registration.Substring(0, 4);
            var part2 = registration.Substring(4, 4);
            var part3 = registration.Substring(8, 4);
            var part4 = registration.Substring(12, 4);

            var pluginPart1 = pluginRegistration.Substring(0, 4);
            var pluginPart2 = pluginRegistration.Substring(4, 4);
            var pluginPart3 = pluginRegistration.Substring(8, 4);
            var pluginPart4 = pluginRegistration.Substring(12, 4);

            var urlBuilder = new StringBuilder();
            return PostToServer(ActivateUrl, urlBuilder.ToString());
        }

        private LicenseCloudRequestResult PostLicenseCheckToServer(string serialNumber, string registrationNumber, LicenseSource licenseSource)
        {
            // The body is form-encoded text with serial and regNum fields, for example
            // serial=A1&regNum=B2.
            var postData = "serial=" + serialNumber + "&regNum=" + registrationNumber;

            if (licenseSource == LicenseSource.Development)
                postData += "&devmode=1";

            return PostToServer(CheckUrl, postData);
        }

        private LicenseCloudRequestResult PostToServer(Uri url, string postData)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(postData);
            string response;

            // With RetryCount 3, exceptions on attempts 1 and 2 are swallowed and the loop tries
            // again; only the third failure is returned, as TimedOut for a TimeoutException and as
            // Error for anything else.
            for (var retryNum = 1; retryNum <= RetryCount; retryNum++)
            {
                try
                {
                    response = _httpServer.PostData(url, bytes, Timeout, "application/x-www-form-urlencoded");
                    
                    // An empty body is returned as NoError without any parsing.
                    if (string.IsNullOrEmpty(response))
                        return new LicenseCloudRequestResult(LicenseCloudRequestStatus.NoError, response);

                    // Parsing happens inside the try, so a reply that is not valid XML, or whose
                    // errorcode is not an integer, counts as a failed attempt and is retried.
                    LicenseCloudRequestStatus? status = FindErrorInResponse(response);

                    if (status != null)
                        return new LicenseCloudRequestResult(status.Value, response);

                    return new LicenseCloudRequestResult(LicenseCloudRequestStatus.NoError, response);
                }
                catch (TimeoutException)
                {
                    if (retryNum == RetryCount)
                    {
                        response = string.Empty;
                        return new LicenseCloudRequestResult(LicenseCloudRequestStatus.TimedOut, response);
                    }
                }
                catch (Exception ex)
                {
                    if (retryNum == RetryCount)
                    {
                        response = string.Empty;
                        // Only this generic branch keeps the exception, which LicenseResponse
                        // later exposes through its Error property.
                        return new LicenseCloudRequestResult(LicenseCloudRequestStatus.Error, response, ex);
                    }
                }
            }

            // This is reached only when RetryCount is zero or negative, in which case no request
            // is made at all.
            response = string.Empty;
            return new LicenseCloudRequestResult(LicenseCloudRequestStatus.Error, response);
        }

        
        #endregion

        #region Properties

        /// <summary>
        /// How many times to retry if there is an error.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// This transport carries every post and is set once in the constructor.
        /// </summary>
        private readonly IHttpServer _httpServer;

        /// <summary>
        /// ActivateUrl receives the activation posts and CheckUrl receives the license checks.
        /// </summary>
        public static readonly Uri ActivateUrl = new Uri("http://licensing.example/UnlockSoftware/register");
        public static readonly Uri CheckUrl = new Uri("http://licensing.example/UnlockSoftware/update");
        public static readonly NetworkCredential FtpCredentials = new NetworkCredential("<FTP_USER>", "<FTP_PASSWORD>");

        #endregion
    }
}

/*
 * Turns a license server's raw reply into typed fields. The constructor parses the reply text as
 * XML, then copies the part number, unlock code, expiration and unit count out of the registration
 * element under MessageXML. A reply that is not well-formed XML surfaces as
 * LicenseResponseException, so callers see one exception type for malformed replies. Every
 * property is set only during construction, so a response is read-only afterwards.
 */
using System;
using System.Globalization;
using System.Xml;

namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// The LicenseResponse constructor throws this when the reply text is not well-formed XML, and
    /// it keeps the XmlException as the inner exception.
    /// </summary>
    public class LicenseResponseException : Exception
    {
        public LicenseResponseException()
            : base()
        { }

        public LicenseResponseException(string message)
            : base(message)
        { }

        public LicenseResponseException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    public class LicenseResponse
    {
        #region Constructors

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="result">Request used to contact the cloud.</param>
        /// <param name="serialNumber">Serial number to use to verify messages are for this serial number.</param>
        /// <param name="registrationNumber">Registration number to use to verify response.</param>
        public LicenseResponse(LicenseCloudRequestResult result, string serialNumber, string registrationNumber)
        {
            // These are stored before any parsing, so they are set even when the reply text is
            // null or empty and no XML fields get filled.
            RequestResult = result;
            SerialNumber  = serialNumber;
            RegistrationNumber = registrationNumber;

            if (!string.IsNullOrEmpty(result.Response))
            {
                try
                {
                    var responseXml = new XmlDocument();
                    // A null resolver stops LoadXml from fetching any external DTDs or entities
                    // that the reply names.
                    responseXml.XmlResolver = null;
                    responseXml.LoadXml(result.Response);
                    ResponseXml = responseXml;
                }
                catch (XmlException ex)
                {
                    throw new LicenseResponseException("Unable to convert license response to xml.", ex);
                }
            }

            // process reponse if response is xml
            if (ResponseXml != null)
            {
                XmlNode registrationNode = ResponseXml.SelectSingleNode("MessageXML/registration");

                if (registrationNode != null)
                {
                    XmlNode partNumberNode = registrationNode.SelectSingleNode("partNumber");

                    // FirstChild is the element's text node; an element that is present but empty
                    // has none, which leaves PartNumber null.
                    if (partNumberNode != null && partNumberNode.FirstChild != null)
                        PartNumber = partNumberNode.FirstChild.Value;

                    XmlNode activationCodeNode = registrationNode.SelectSingleNode("unlock");

                    if (activationCodeNode != null && activationCodeNode.FirstChild != null)
                        UnlockCode = activationCodeNode.FirstChild.Value;

                    XmlNode expirationNode = registrationNode.SelectSingleNode("expiration");

                    if (expirationNode != null && expirationNode.FirstChild != null && 
                        !string.IsNullOrEmpty(expirationNode.FirstChild.Value))
                    {
                        // After trimming, the expiration must be exactly a four-digit year, month
                        // and day joined by hyphens; any other form makes ParseExact throw
                        // FormatException, which this constructor does not catch.
                        ExpirationDate =
                            DateTime.ParseExact(expirationNode.FirstChild.Value.Trim(),
                                                "yyyy-MM-dd",
                                                CultureInfo.InvariantCulture);
                    }
                    
                    XmlNode activationCountNode = registrationNode.SelectSingleNode("unitCount");

                    if (activationCountNode != null && activationCountNode.FirstChild != null &&
                        !string.IsNullOrEmpty(activationCountNode.FirstChild.Value))
                    {
                        try
                        {
                            // A non-numeric unit count is ignored, and ActivationCount keeps its
                            // default of 0.
                            var activationCount = Int32.Parse(activationCountNode.FirstChild.Value);
                            ActivationCount = activationCount;
                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
                else
                {
                    // When there is no registration element, a MessageXML root is treated as a
                    // possible error reply and handed to LicenseServer.FindErrorInResponse.
                    XmlNode errorNode = ResponseXml.SelectSingleNode("MessageXML");

                    if (errorNode != null)
                    {
                        LicenseServer.FindErrorInResponse(result.Response);
                    }
                }
            }
        }
        #endregion

        #region Properties

        public int ActivationCount { get; private set; }

        /// <summary>
        /// This is the exception captured by the request, if any, read straight from RequestResult.
        /// </summary>
        public Exception Error
        {
            get { return RequestResult.Exception; }
        }

        /// <summary>
        /// Null when the reply had no expiration element or only an empty one.
        /// </summary>
        public DateTime? ExpirationDate { get; private set; }

        public string PartNumber { get; private set; }

        public string RegistrationNumber { get; private set; }

        /// <summary>
        /// If request failed, that means we couldn't communicate with the server in some way. Could be a connection problem, or
        /// server could be down.
        /// </summary>
        public bool RequestFailed
        {
            // Only transport-level statuses count as failures; server-reported errors such as an
            // invalid serial number leave this false.
            get { return RequestResult.Status == LicenseCloudRequestStatus.ServerUnavailable ||
                         RequestResult.Status == LicenseCloudRequestStatus.Error ||
                         RequestResult.Status == LicenseCloudRequestStatus.TimedOut; }
        }

        public LicenseCloudRequestResult RequestResult { get; private set; }

        /// <summary>
        /// Full xml of the response.
        /// </summary>
        public XmlDocument ResponseXml { get; private set; }

        public string SerialNumber { get; private set; }

        public string UnlockCode { get; private set; }

        #endregion
    }
}

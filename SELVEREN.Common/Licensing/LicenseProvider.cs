using System;
using SELVEREN.Common.Serialization;
using SELVEREN.Common.Web;

namespace SELVEREN.Common.Licensing
{
    /// <summary>
    /// Base for license providers. Subclasses decide where a license lives through GetStoredLicense
    /// and SaveLicense. T needs a parameterless constructor so that blank licenses can be created.
    /// </summary>
    public abstract class LicenseProvider<T> where T : License, new()
    { 
    #region Constructors

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="licenseCloud">Our license cloud.</param>
        /// <param name="registrationProvider">The registration provider.</param>
        protected LicenseProvider(ILicenseCloud licenseCloud, IRegistrationProvider registrationProvider)
        {
            // Only the cloud is checked here. A null registration provider fails later, on first
            // use.
            if (licenseCloud == null)
                throw new ArgumentNullException("licenseCloud");

            _licenseCloud = licenseCloud;
            _registrationProvider = registrationProvider;
            // Built for subclasses; this class never reads Serializer itself.
            Serializer = new XmlSerializer<T>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Activate a serial number.
        /// </summary>
        /// <param name="license">License to activate.</param>
        /// <param name="version">Version requesting activation.</param>
        /// <returns>True it was activated, false otherwise.</returns>
        public ActivationResult ActivateLicense(T license, Version version)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            LicenseResponse response;

            // The response is read without a null check, so the cloud must always return a
            // response object.
            response = _licenseCloud.ActivateLicense(license,
                                                     _registrationProvider.GetRegistrationNumber(),
                                                     version);

            // probably can't happen, but just in case server issues a warning saying serial number isn't in right format
            if (response.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberInvalid ||
                response.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberNotValid ||
                response.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberToBig ||
                response.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberIsBlank)
                return ActivationResult.InvalidSerialNumber;

            // Any other failure, including a timeout or an unavailable server, returns Error
            // without saving the license.
            if (response.RequestResult.Status != LicenseCloudRequestStatus.NoError)
                return ActivationResult.Error;

            // The license is updated and saved only after a NoError response.
            license.UpdateFromLicenseResponse(response);
            SaveLicense(license);

            // A count of 2 or more still saves the license; the caller is only told through
            // MultipleActivations.
            if (response.ActivationCount > 1)
                return ActivationResult.MultipleActivations;

            return ActivationResult.Success;
        }

        /// <summary>
        /// Activate a license with an unlock code and an optional expiration date.
        /// </summary>
        /// <param name="license">License to activate.</param>
        /// <param name="unlockCode">Unlock code.</param>
        /// <param name="expirationDate">Expiration date.</param>
        /// <returns>True it was activated, false otherwise.</returns>
        public ActivationResult ActivateLicense(T license, string unlockCode, DateTime? expirationDate)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            // An empty code throws ArgumentNullException as well as a null one.
            if (string.IsNullOrEmpty(unlockCode))
                throw new ArgumentNullException("unlockCode");

            // The code is checked against this machine's registration number, not one stored in
            // the license.
            if (!_registrationProvider.IsUnlockCodeValid(_registrationProvider.GetRegistrationNumber(), unlockCode))
            {
                return ActivationResult.InvalidUnlockCode;
            }

            license.UnlockCode = unlockCode;
            license.Expiration = expirationDate;
            // The license is saved even when the expiration date has already passed; the result is
            // then Expired.
            SaveLicense(license);
            
            return PastExpiry(expirationDate) ? ActivationResult.Expired : ActivationResult.Success;
        }

        /// <summary>
        /// Cloud license for the serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number to get license for.</param>
        /// <returns>The license provision, or null if no cloud license found.</returns>
        public LicenseProvision<T> GetCloudLicenseProvision(string serialNumber)
        {
            // Defaults to no existing license and saves the license when the server answers.
            return GetCloudLicenseProvision(serialNumber, null, true);
        }
        
        /// <summary>
        /// Cloud license for the serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number to get license for.</param>
        /// <param name="saveState">Save state of the license if it changes.</param>
        /// <returns>The license provision, or null if no cloud license found.</returns>
        public LicenseProvision<T> GetCloudLicenseProvision(string serialNumber, bool saveState)
        {
            return GetCloudLicenseProvision(serialNumber, null, saveState);
        }

        /// <summary>
        /// Cloud license for the serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number to get license for. If empty, the serial number in the passed in license object will be used.</param>
        /// <param name="existingLicense">An existing license to use. Used only in case there are some special settings that are not otherwise 
        /// being passed from the cloud, or that have to come out of an existing license. </param>
        /// <returns>The license provision, or null if no cloud license found.</returns>
        public LicenseProvision<T> GetCloudLicenseProvision(string serialNumber, T existingLicense)
        {
            return GetCloudLicenseProvision(serialNumber, existingLicense, true);
        }
        
        /// <summary>
        /// Cloud license for the serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number to get license for. If empty, the serial number in the passed in license object will be used.</param>
        /// <param name="existingLicense">An existing license to use. Used only in case there are some special settings that are not otherwise 
        /// being passed from the cloud, or that have to come out of an existing license. </param>
        /// <param name="saveState">Save state of the license if it changes.</param>
        /// <returns>The license provision, or null if no cloud license found.</returns>
        public LicenseProvision<T> GetCloudLicenseProvision(string serialNumber, T existingLicense, bool saveState)
        {
            string registration = _registrationProvider.GetRegistrationNumber();
            LicenseResponse licenseResponse = _licenseCloud.GetLicenseInfoFromServer(serialNumber, registration);

            // Only server unavailability throws; every other outcome is returned as a provision.
            if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.ServerUnavailable)
                throw new WebServerUnavailableException("The license server is unavailable.");

            // Not registered, or not activated on this device. There is no license object, and the
            // response is not attached to the provision.
            if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberNotRegistered ||
                licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberNotActivatedForThisDevice)
            {
                return new LicenseProvision<T>(null, LicenseState.NotLicensed, registration);
            }
            if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.NoError)
            {
                // A supplied license is updated in place; otherwise a new one takes the requested
                // serial number.
                var license = existingLicense ?? new T { SerialNumber = serialNumber };
                license.UpdateFromLicenseResponse(licenseResponse);
                if (saveState)
                {
                    SaveLicense(license);
                }
                // Expiry here comes from the server response, not from the license object.
                return GetProvision(license, registration, licenseResponse);
            }
            // These serial number problems map to InvalidSerialNumber; the response is kept so
            // callers can inspect it.
            if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberInvalid ||
                licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.NoSerialNumber ||
                licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberIsBlank ||
                licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberToBig)
            {
                return new LicenseProvision<T>(null, LicenseState.InvalidSerialNumber, registration, licenseResponse);
            }

            // Any other status, including timeouts and general errors, is reported as NotLicensed
            // with the response attached.
            return new LicenseProvision<T>(null, LicenseState.NotLicensed, registration, licenseResponse);
        }

        /// <summary>
        /// Get the stored license.
        /// </summary>
        /// <returns>The stored license, or null if no stored license can be found.</returns>
        public abstract T GetStoredLicense();


        /// <summary>
        /// Stored license for provision.
        /// </summary>
        /// <returns>The license provision or null if no stored license found.</returns>
        public LicenseProvision<T> GetStoredLicenseProvision()
        {
            return GetStoredLicenseProvision(false);
        }
        
        /// <summary>
        /// Stored license for provision.
        /// </summary>
        /// <param name="refreshLicense">Refresh the license with license info from the license cloud before returning. Use this if you don't 
        /// want to connect to the cloud normally, but still want to check the cart to see if the customer activated a plugin online.</param>
        /// <returns>The license provision or null if no stored license found.</returns>
        public virtual LicenseProvision<T> GetStoredLicenseProvision(bool refreshLicense)
        {
            var license = GetStoredLicense();
            string registration = _registrationProvider.GetRegistrationNumber();

            // With no stored license or no serial number, a blank license holding only the
            // registration number is saved over whatever was stored.
            if (license == null || string.IsNullOrEmpty(license.SerialNumber))
            {
                var emptyLicense = new T { RegistrationNumber = registration };

                SaveLicense(emptyLicense);

                return new LicenseProvision<T>(emptyLicense, LicenseState.NotLicensed, registration);
            }
            
            LicenseResponse licenseResponse = null;

            // Without a refresh, only the stored unlock code and expiration decide the state, so
            // this path makes no request.
            if (refreshLicense)
            {
                licenseResponse = _licenseCloud.GetLicenseInfoFromServer(license.SerialNumber, registration);

                if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberNotRegistered ||
                    licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.SerialNumberNotActivatedForThisDevice)
                {
                    // Clears the unlock code so that later offline checks also report NotLicensed.
                    // The save is skipped when the code is already empty.
                    if (!string.IsNullOrEmpty(license.UnlockCode))
                    {
                        license.UnlockCode = string.Empty;
                        SaveLicense(license);
                    }

                    return new LicenseProvision<T>(license, LicenseState.NotLicensed, registration, licenseResponse);
                }
                // Checked after the not-registered case. Other failures, such as timeouts, fall
                // through to the stored unlock code.
                if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.ServerUnavailable)
                    throw new WebServerUnavailableException("The license server is unavailable.");

                if (licenseResponse.RequestResult.Status == LicenseCloudRequestStatus.NoError)
                {
                    license.UpdateFromLicenseResponse(licenseResponse);
                    SaveLicense(license);
                }
            }

            // The unlock code must match this machine's registration number. An empty or failing
            // code is wiped and saved.
            if (string.IsNullOrEmpty(license.UnlockCode) || 
                !_registrationProvider.IsUnlockCodeValid(registration, license.UnlockCode))
            {
                license.UnlockCode = string.Empty;
                SaveLicense(license);

                return new LicenseProvision<T>(license, LicenseState.NotLicensed, registration, licenseResponse);
            }

            // Expiry is taken from the stored license here, which a refresh may just have updated.
            return PastExpiry(license.Expiration)
                       ? new LicenseProvision<T>(license, LicenseState.Expired, registration, licenseResponse)
                       : new LicenseProvision<T>(license, LicenseState.Active, registration, licenseResponse);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Save the license.
        /// </summary>
        /// <param name="license">License to save.</param>
        public abstract void SaveLicense(T license);

        #endregion

        #region Private Methods

        private LicenseProvision<T> GetProvision(T license, string registrationNumber, LicenseResponse response)
        {
            return PastExpiry(response.ExpirationDate) ?
                    new LicenseProvision<T>(license, LicenseState.Expired, registrationNumber, response) :
                    new LicenseProvision<T>(license, LicenseState.Active, registrationNumber, response);
        }

        /// <summary>
        /// A null expiry never expires. It is compared with local time, so an expiry that is a bare
        /// date counts as past from the start of that day.
        /// </summary>
        private static bool PastExpiry(DateTime? expiry)
        {
            return expiry != null && (DateTime.Now > expiry.Value);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get or set the serializer.
        /// </summary>
        protected XmlSerializer<T> Serializer { get; private set; }
        
        #endregion

        #region Fields

        private readonly ILicenseCloud _licenseCloud;
        /// <summary>
        /// Protected so subclasses can also read registration numbers and check unlock codes.
        /// </summary>
        protected readonly IRegistrationProvider _registrationProvider;

        #endregion
    }
}

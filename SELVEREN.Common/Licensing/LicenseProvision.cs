/*
 * Immutable bundle that carries a license object of type T together with its state, the
 * registration number and, optionally, the server's response. The three-argument constructor
 * passes null for ServerResponse, and every property has a private setter, so the values are fixed
 * once constructed.
 */
namespace SELVEREN.Common.Licensing {
    /// <summary>
    /// T must derive from License and have a parameterless constructor, though this class only
    /// stores the instance it is given.
    /// </summary>
    public class LicenseProvision<T> where T : License, new() {
        #region Fields

        T _license;
        LicenseState _licenseState;
        /// <summary>
        /// Null when the three-argument constructor was used.
        /// </summary>
        LicenseResponse _serverResponse;
        string _registrationNumber;
        #endregion

        #region Constructors

        public LicenseProvision ( T license, LicenseState licenseState, string registrationNumber )
            : this ( license, licenseState, registrationNumber, null ) {
        }

        public LicenseProvision ( T license, LicenseState licenseState, string registrationNumber, LicenseResponse serverResponse ) {
            License = license;
            LicenseState = licenseState;
            ServerResponse = serverResponse;
            RegistrationNumber = registrationNumber;
        }
        #endregion

        #region Properties

        public T License {
            get { return _license; }
            private set { _license = value; }
        }

        public LicenseState LicenseState {
            get { return _licenseState; }
            private set { _licenseState = value; }
        }

        public LicenseResponse ServerResponse {
            get { return _serverResponse; }
            private set { _serverResponse = value; }
        }

        public string RegistrationNumber {
            get { return _registrationNumber; }
            private set { _registrationNumber = value; }
        }

        #endregion
    }
}

/*
 * Immutable record of one license cloud request: its status, the server's raw response text and an
 * optional exception. The two-argument constructor chains to the three-argument one with a null
 * exception, and the private setters mean values can only be set through a constructor.
 */
using System;

namespace SELVEREN.Common.Licensing {
    public class LicenseCloudRequestResult {

        #region Fields
        
        /// <summary>
        /// Null when the result was built with the two-argument constructor.
        /// </summary>
        private Exception _exception;
        private string _response;
        private LicenseCloudRequestStatus _status;
        #endregion

        #region Constructors

        public LicenseCloudRequestResult ( LicenseCloudRequestStatus requestStatus, string serverResponse )
            : this ( requestStatus, serverResponse, null ) {
        }

        public LicenseCloudRequestResult ( LicenseCloudRequestStatus requestStatus, string serverResponse, Exception exception ) {
            Status = requestStatus;
            Response = serverResponse;
            Exception = exception;
        }
        #endregion

        #region Properties

        public Exception Exception {
            get { return _exception; }
            private set { _exception = value; }
        }

        public string Response {
            get { return _response; }
            private set { _response = value; }
        }

        public LicenseCloudRequestStatus Status {
            get { return _status; }
            private set { _status = value; }
        }

        #endregion
    }
}

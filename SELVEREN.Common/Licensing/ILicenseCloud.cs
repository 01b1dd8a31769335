/*
 * Contract for the remote licence service: activate a licence for a registration number and
 * version, or fetch what is stored for a serial.
 */
using System;

namespace SELVEREN.Common.Licensing
{
    public interface ILicenseCloud
    {
        LicenseResponse ActivateLicense(License license, string registrationNumber, Version version);

        LicenseResponse GetLicenseInfoFromServer(string serialNumber, string registrationNumber);
    }
}

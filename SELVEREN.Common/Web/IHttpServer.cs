/*
 * Contract for reaching a web server: check that a URI answers, and post bytes and get back the
 * reply text.
 */
using System;

namespace SELVEREN.Common.Web
{
    public interface IHttpServer
    {
        bool IsAvailable(Uri serverUri);

        string PostData(Uri postUri, byte[] data, int timeout, string contentType);
    }
}

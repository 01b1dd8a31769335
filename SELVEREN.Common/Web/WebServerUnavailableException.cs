/*
 * Exception carrying only a message, used for a web server that cannot be reached.
 */
using System;

namespace SELVEREN.Common.Web
{
    public class WebServerUnavailableException : Exception
    {
        public WebServerUnavailableException(string message)
            : base(message)
        { }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace httpserv.Responses
{
	/// <summary>
	/// Represents an HTTP response.
	/// </summary>
	public abstract class Response
	{

		/// <summary>
		/// Existing statuses that we handle
		/// </summary>
		public enum ResponseType
		{
			OK = 200,
			MOVED_PERMANENTLY = 301,
			MOVED_TEMPORARILY = 302,
			NOT_MODIFIED = 304,
			ACCESS_FORBIDDEN = 403,
			NOT_FOUND = 404,
			INTERNAL_SERVER_ERROR = 500
		};

		/// <summary>
		/// Selects the status line. Values outside the handled cases go out as 404.
		/// </summary>
		protected ResponseType rt = ResponseType.OK;

		/// <summary>
		/// Representing the HTTP Request that this object answers to
		/// </summary>
		public HttpRequest request;

		/// <summary>
		/// length of the data (only the data without the headers that we estimate Content-Length) in bytes
		/// -1 is unknown.
		/// </summary>
		protected long datalength = -1;

		/// <summary>
		/// wether the connection should rather be closed after transfert or kept alive.
		/// usefull if datalength == -1 for example
		/// </summary>
		public bool mustCloseConnection;

		protected NetworkStream ns;
		protected byte[] response;

		public bool nolog;

		#region Headers values
		private string newlocation;
		public string newLocation
		{
			get { return newlocation; }
			set { newlocation = value; }
		}

		protected DateTime? lastmodified = null;



		private string sauthent;
		public string sAuthent
		{
			set { sauthent = value; }
		}


		private string smime;
		public string sMime
		{
			get { return smime; }
			set { smime = value; }
		}
		private string sdownloadfilename;
		public string sDownloadfilename
		{
			get { return sdownloadfilename; }
			set { sdownloadfilename = value; }
		}

		#endregion
		protected HttpServer ServerInstance;

		protected Response(HttpRequest request)
		{
			this.request = request;
			this.ns = request.networkStream;
			this.ServerInstance = request.ServerInstance;
		}

		public abstract bool Send();

		protected void SendData(string data)
		{
			// Headers go out with the first write, so every header field must be set before the
			// first SendData.
			if (!headerSent)
				SendResponseHeaders(); // automatic header sending
			// Always UTF-8, whatever encoding holds.
			byte[] s = System.Text.Encoding.UTF8.GetBytes(data);
			ns.Write(s, 0, s.Length);
		}
		public bool headerSent = false;

		public string encoding = null;
		public string contentEncoding = null;
		public bool allowCache = false;
		public DateTime? expires = null;
		/// <summary>
		/// in second
		/// </summary>
		public int maxage = -1;
		public bool wbCachingWorkaround=false;

		
		/// <summary>
		/// Automatically send HTTP Response headers
		/// </summary>
		/// <returns>true if success / false if network error</returns>
		protected bool SendResponseHeaders()
		{
			// Set before writing so the SendData calls below do not start the headers again.
			headerSent = true;
			SendData("HTTP/1.1 ");
			switch (rt)
			{
				case ResponseType.OK:
					SendData("200 OK");
					break;
				case ResponseType.NOT_MODIFIED:
					SendData("304 NOT MODIFIED");
					break;
				case ResponseType.ACCESS_FORBIDDEN:
					SendData("403 FORBIDDEN");
					break;
				case ResponseType.MOVED_PERMANENTLY:
					SendData("301 MOVED PERMANENTLY");
					break;
				case ResponseType.MOVED_TEMPORARILY:
					SendData("302 MOVED TEMPORARILY");
					break;
				case ResponseType.INTERNAL_SERVER_ERROR:
					SendData("500 INTERNAL SERVER ERROR");
					break;
				default:
					SendData("404 NOT FOUND");
					break;
			}

			/// Calculate Content-Length if not already set
			if (datalength == -1 && response != null)
				datalength = response.Length;

			/// Handle well known encodings problems
			// Pocket IE reading XML
			if (sMime == "text/xml; charset=utf-8")
				datalength += 3;
			// All this pipe gets interpreted as ucs-2 by IE, while it works with utf-8
			if (encoding == "utf-8")
				sMime = "text/html; charset=utf-8";

			// The length is the response buffer's size when none was set, plus 3 for the byte
			// order mark written before an XML body: a 100-byte XML buffer gives Content-Length:
			// 103. The XML check uses the caller's mime, before the utf-8 override.
			if (datalength > -1)
			{
				SendData("\r\nContent-Length: " + datalength);
			}
			else if (datalength == -1 && rt != ResponseType.NOT_MODIFIED && rt != ResponseType.MOVED_PERMANENTLY && rt != ResponseType.MOVED_TEMPORARILY)
			{
				mustCloseConnection = true; // otherwise the browser can not know when the response ends
			}

			// A 304 carries no Content-Type.
			if (sMime != null && rt != ResponseType.NOT_MODIFIED)
			{
				SendData("\r\nContent-Type: " + sMime);
			}
			if (contentEncoding != null)
			{
				SendData("\r\nContent-Encoding: " + contentEncoding);
			}

			if (mustCloseConnection)
			{
				SendData("\r\nConnection: Close");
			}
			else
			{
				SendData("\r\nConnection: Keep-Alive");
			}
			if (sdownloadfilename != null)
			{
				SendData("\r\nContent-Disposition: attachment; filename=" + sdownloadfilename);
			}

			if (newLocation != null)
			{
				SendData("\r\nLocation: " + newLocation);
			}

			// With no expires set, a fixed past date is sent, so the Expires header is always
			// present.
			if (!expires.HasValue)
				expires = new DateTime(2000, 1, 1);
			if (expires.HasValue)
			{
				SendData("\r\nExpires: " + httpserv.Utils.TimeStamp.Get(expires.Value));
			}
			// max-age and Last-Modified go out only when caching is allowed. Otherwise the
			// response is marked no-cache, or private with wbCachingWorkaround.
			if (allowCache)
			{
				if (maxage > -1)
				{
					SendData("\r\nCache-control: max-age=" + maxage);

				}

				if (lastmodified.HasValue)
				{
					// If-Modified-Since = check done at FileResponse level
					// Answer
					SendData("\r\nLast-Modified: " + httpserv.Utils.TimeStamp.Get(lastmodified.Value));
				}
			}
			else
			{
				// no caching
				if (wbCachingWorkaround)
				{
					SendData("\r\nCache-control: private");
				}
				else
				{
					SendData("\r\nCache-control: no-cache, no-store");
				}
				SendData("\r\nPragma: no-cache");
			}

			SendData("\r\nDate: " + httpserv.Utils.TimeStamp.Get(DateTime.UtcNow));

			if (sauthent != null)
			{
				// sauthent is sent as the SID cookie for the whole site.
				SendData("\r\nSet-Cookie: SID=" + sauthent + "; path=/");
			}
			SendData("\r\nX-UA-Compatible: IE=EmulateIE8");
			SendData("\r\n\r\n");

			// Only the body write is guarded, and an IOException there returns false. The finally
			// still logs the request unless nolog is set.
			try
			{
				if (response != null)
				{
					if (sMime == "text/xml; charset=utf-8")
					{
						// Must stay in step with the 3 bytes added to datalength.
						ns.Write(new byte[3] { 0xEF, 0xBB, 0xBF }, 0, 3);
					}
					ns.Write(response, 0, response.Length);
				}
			}
			catch (IOException e)
			{
				ServerInstance.WriteToEventLog(-10, e.Message, false);
				return false;
			}
			finally
			{
				if(!nolog)
					ServerInstance.WriteLog((int)rt, request.HttpMethod, request.sRequestedPath, request.SUserAgent, Utils.ClientIP.getClientIP(request.client));
			}
			return true;
		}

	}
}

/*
 * Writes an HTML error page for 403, 404 and 500, or only headers for 301 and 302 redirects,
 * through the base Response's SendData, whose first call sends the headers.
 */
using System;
using System.IO;
using System.Net.Sockets;
namespace httpserv.Responses
{
	/// <summary>
	///  Response with HTML code
	/// </summary>
	public class ErrorResponse : Response
	{
		public string message;
		
		// HTML constructs
		
		private bool isDesktopIE6;
		/// <summary>
		/// Emits an image of the given size; for desktop IE 6, a span with the AlphaImageLoader
		/// filter takes the place of the img tag.
		/// </summary>
		private void htmlImage(string img, int w, int h)
		{
			if (isDesktopIE6)
			{
				SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" + img + "', sizingMethod='scale');width:" + w + "px;height:" + h + "px;\"></span>");
			}
			else
			{
				SendData("<img src=\"" + img + "\" style=\"width:" + w + "px;height:" + h + "px;\">");
			}
		}

		public override bool Send()
		{
			// A null UaPixels is taken as a desktop browser; the flag only changes how htmlImage
			// draws images.
			if (request.SUserAgent != null && request.SUserAgent.IndexOf("MSIE 6") != -1 && request.UaPixels == null)
			{
				isDesktopIE6 = true;
			}
			// With encoding set to utf-8, SendResponseHeaders sends Content-Type text/html;
			// charset=utf-8.
			encoding = "utf-8";
			if (rt != ResponseType.MOVED_PERMANENTLY && rt != ResponseType.MOVED_TEMPORARILY)
			{
				// This first SendData sends the headers without a Content-Length, so the base
				// class marks the connection to close, which tells the client where the page ends.
				SendData(HtmlPage.docStart1);

				SendData("<link rel=\"Stylesheet\" type=\"text/css\" href=\"/style2.css\"/>");
				SendData(HtmlPage.docStart2);
			}

			switch (rt)
			{
				case ResponseType.MOVED_PERMANENTLY:
				case ResponseType.MOVED_TEMPORARILY:
					// A redirect has no body, and without newLocation there is no Location header
					// to send, so it throws.
					if (newLocation == null)
						throw new Exception();

					return SendResponseHeaders();
				case ResponseType.INTERNAL_SERVER_ERROR:
					// Logs the error message before the page shows it.
					ServerInstance.WriteLog(5000, "", message, "", "");
					SendData("<div style=\"margin:10px 10px 10px 10px;\">");
					SendData("<h1>");
					htmlImage("/img/error.png", 48, 48);
					SendData("&nbsp;" + HtmlPage.HtmlEncode("Error 500 : Internal server error") + "</h1>");
					SendData("<p>Sorry for this problem. You can send a bug report to help solve it.<br/><pre>" +
						(message != null ? " Error message: " + message : "") +
						"</pre></p><a href=\"http://www.vendor.example/windows_mobile_wifi_remote_access/\">http://www.vendor.example/windows_mobile_wifi_remote_access/</a>");
					SendData("</div>");
					break;
				case ResponseType.ACCESS_FORBIDDEN:
					SendData("<div style=\"margin:10px 10px 10px 10px;\">");
					SendData("<h1>");
					htmlImage("/img/warning.png", 48, 48);
					SendData("&nbsp;" + HtmlPage.HtmlEncode("Error 403 : Access forbidden") + "</h1>");
					SendData("<p>" + Languages.getText("incorrectpassword") + "</p>");
					SendData("</div>");
					break;
				case ResponseType.NOT_FOUND:
				// Any other type, OK included, gets the not-found page, while the status line
				// still follows rt.
				default:
					SendData("<div style=\"margin:10px 10px 10px 10px;\">");
					SendData("<h1>");
					htmlImage("/img/warning.png", 48, 48);
					SendData("&nbsp;" + HtmlPage.HtmlEncode("Error 404 : File not found") + "</h1>");
					SendData("<p>The requested URL doesn't match an existing resource.</p>");
					SendData("</div>");
					break;
			}
			for (int i = 0; i < 10; i++)
				SendData("<!-- padding -->");
			SendData(HtmlPage.docEnd);
			// Returns true for every page; only redirects return the result of sending the
			// headers.
			return true;
		}

		public ErrorResponse(HttpRequest request, ResponseType rt)
			: base(request)
		{
			this.rt = rt;
		}
	}
}

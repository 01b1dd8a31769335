/*
 * Answers the login request in UTF-8: a help parameter yields a fixed help page written piece by
 * piece, otherwise the login template is rendered with a RETURNURL replacement.
 */
using System.Text;
using httpserv.Responses;

namespace httpserv.Services
{
    class AuthentResponse : Response
    {
        public AuthentResponse(HttpRequest request)
            : base(request)
        {

        }

        public override bool Send()
        {
            this.encoding = "utf-8";
            // AllParams looks in the POST parameters first, then GET, so help may come from
            // either.
            if (this.request.AllParams["help"] != null)
            {
                this.SendResponseHeaders();
                this.SendData(HtmlPage.docStart1);
                this.SendData("<META http-equiv=\"Page-Exit\" CONTENT=\"progid:DXImageTransform.Microsoft.Pixelate(MaxSquare=150, Duration=0.5)\" />");
                this.SendData("	<link rel=\"stylesheet\" type=\"text/css\" href=\"/style.css\" />\n");
                this.SendData(HtmlPage.docStart2);
                this.SendData(Languages.getText("premiumexperiencehelp"));
                this.SendData(HtmlPage.docEnd);
                return true;
            }

            HtmlPage page = new HtmlPage();

            page.title = Languages.getText("appname");
            page.styleSheets.Add("/style.css");
            // RETURNURL becomes "?returnurl=" plus the escaped value only when returnurl is in the
            // query string; otherwise the template marker is replaced by an empty string.
            page.replacementsLocal.Add("RETURNURL", this.request.GetParams.ContainsKey("returnurl") ? "?returnurl=" + HtmlPage.UriDataEncode(this.request.GetParams["returnurl"]) : "");

            page.loadTemplate("login");
            this.response = Encoding.UTF8.GetBytes(page.ToString());
            this.SendResponseHeaders();

            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace httpserv
{
    /// <summary>
    /// A html page
    /// </summary>
    public class HtmlPage
    {
        static public string docStart1;
        static public string docStart2;
        static public string docEnd;
        
        public string title;
        public string headers="";

        public List<string> styleSheets = new List<string>(1);

        private StringBuilder sbBody = new StringBuilder(8192);

        public void AppendString(string data)
        {
            sbBody.Append(data);
        }

        /// <summary>
        /// Static replacements
        /// </summary>
        public static Dictionary<string, string> replacements = new Dictionary<string, string>();

        public Dictionary<string, string> replacementsLocal = new Dictionary<string, string>();

        /// <summary>
        /// Matches &lt;%=name%&gt;. ".+?" is lazy, so two markers on one line are two names.
        /// </summary>
        static Regex regex = new Regex(@"<%=(?<name>.+?)%>", RegexOptions.Compiled);

        static HtmlPage()
        {
            docStart1 = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n"+
                        "<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n"+
                        "<head>\r\n";
            docStart2 = "</head>\r\n" +
                        "<body>\r\n";

            docEnd = "</body>\r\n"+
                     "</html>";

            // replacements
            replacements = Languages.currentLanguage;
        }

        /// <summary>
        /// Remplacement
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private static String me_replacement(Match m)
        {
            String sdata = m.Result("${name}");

            if (replacements.ContainsKey(sdata))
                // Texte
                return HtmlEncode(replacements[sdata]);

            // An unknown name gives back the bare name without the <% %> markers.
            return sdata;
        }

        /// <summary>
        /// Remplacement local a la page
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private String me_replacementLocal(Match m)
        {
            String sdata = m.Result("${name}");

            // Page-local values override the shared language text.
            if (replacementsLocal.ContainsKey(sdata))
                // Texte
                return HtmlEncode(replacementsLocal[sdata]);
            
            if (replacements.ContainsKey(sdata))
                // Texte
                return HtmlEncode(replacements[sdata]);

            return sdata;
        }
        
        /// <summary>
        /// Charge un template
        /// </summary>
        /// <param name="name"></param>
        public void loadTemplate(String name)
        {
            String content = loadContent(name);
            this.sbBody = new StringBuilder(content);
        }

        public string loadContent(String name)
        {
            FileStream fs = new FileStream(Util.AppPath.getAppPath() + "/res/public/" + name + ".inc", FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader sr = new StreamReader(fs);
            string content = sr.ReadToEnd();
            sr.Close();
            fs.Close();

            // Placeholders are replaced here at load time, and ToString runs the pattern again. So
            // a replaced value that itself contains <%=...%> is expanded a second time.
            content = regex.Replace(content, me_replacementLocal);
            return content;
        }
        
        public static string loadContentStatic(String name)
        {
            FileStream fs = new FileStream(Util.AppPath.getAppPath() + "/res/public/" + name + ".inc", FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader sr = new StreamReader(fs);
            string content = sr.ReadToEnd();
            sr.Close();
            fs.Close();

            content = regex.Replace(content, me_replacement);
            return content;
        }

        public class MenuItem
        {
            public string text;
            public string url;
            public string image;
            public string id;

            public MenuItem(string text, string url, string image, string id)
            {
                this.text = text;
                this.url = url;
                this.image = image;
                this.id = id;
            }
        }

        /// <summary>
        /// Générer la page avec un template prédéfini
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.Append(HtmlPage.docStart1);
            // The title is inserted without HtmlEncode, unlike the template values.
            if (title != null)
                // remplacement commun a toutes les pages HTML
                sb.Append("	<title>" + title + "</title>");

            foreach (String ss in styleSheets)
                sb.Append("	<link rel=\"stylesheet\" type=\"text/css\" href=\"" + ss + "\" />");

            sb.Append(headers);
            sb.Append(HtmlPage.docStart2);

            string file = this.sbBody.ToString();
            file = regex.Replace(file, me_replacementLocal);

            sb.Append(file);
            sb.Append(HtmlPage.docEnd);
            return sb.ToString();
        }

        // cf http://en.wikipedia.org/wiki/HTML_encoding
        public static String HtmlEncode(String str)
        {
            if (str == null)
                return null;

            StringBuilder sb = new StringBuilder((int)(str.Length * 1.3));

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];

                // Escapes <, > and " and every non-ASCII character as decimal entities. For
                // example 'é' becomes "&#233;". '&' and '\'' are left unchanged.
                if (c > '\x007F' || c == '<' || c == '>' || c == '"') // non-us-ascii / forbidden characters
                    sb.Append(String.Format("&#{0};", (int)c));
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }
        // cf http://en.wikipedia.org/wiki/Percent-encoding
        // Uri.EscapeDataString doesn't seem to handle such characters (for instance ';') well
        /// <summary>
        /// Uri encoder that returns a URI that can be passed to the web server
        /// </summary>
        /// <param name="str">The uri</param>
        /// <returns>Encoded Uri</returns>
        public static String UriEncode(String str)
        {
            if (str == null)
                return null;

            // Escapes '#', ';' and '&' on top of EscapeUriString, so these characters survive as
            // data in a URL passed to the server.
            return Uri.EscapeUriString(str)
                .Replace("#", "%23")
                .Replace(";", "%3B")
                .Replace("&", "%26");
        }
        /// <summary>
        /// This escapes the file name so that the saved data is the same as what was entered
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String UriDataEncode(String str)
        {
            if (str == null)
                return null;

            // Escapes every reserved character, for example "/a?b" becomes "%2Fa%3Fb", so the
            // value decodes back exactly.
            return Uri.EscapeDataString(str);
        }
    }
}

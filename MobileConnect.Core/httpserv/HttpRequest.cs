using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.IO;

namespace httpserv
{
    /// <summary>
    /// Objet correspondant a une requete
    /// </summary>
    public class HttpRequest
    {
        // Pour analyser l'entete
        static readonly Regex regHeader = new Regex(@"^(?<name>.+): (?<value>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only the method and the path are captured. The HTTP version after "HTTP/" is ignored.
        /// </summary>
        static readonly Regex regRequest = new Regex(@"^(?<method>[a-z]+) (?<path>.+) HTTP/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private NetworkStream ns;
        private HttpServer serverInstance;
        public int threadId;

        // Remplis a la fin du GET processing : optionnel
        public Session session;
        
        // tableau des parametres quelquesoit le type de requete 
        // 1 = POST, 2 = GET
        public class CAllParams
        {
            private Dictionary<string, string> postColl;
            private Dictionary<string, string> getColl;
            public CAllParams(Dictionary<string, string> postColl, Dictionary<string, string> getColl)
            {
                this.postColl = postColl;
                this.getColl = getColl;
            }

            public string this[string s]
            {
                get
                {
                    if (postColl.ContainsKey(s))
                        return postColl[s];
                    if (getColl.ContainsKey(s))
                        return getColl[s];

                    return null;
                }
            }
        }

        public CAllParams AllParams;
        /// <summary>
        /// Acces aux parametres externes
        /// </summary>
        public Dictionary<string, string> GetParams
        {
            get
            {
                return getParams;
            }
        }

        /// <summary>
        /// Acces aux parametres internes
        /// </summary>
        public Dictionary<string, string> PostParams
        {
            get { return postParams; }
        }

        /// <summary>
        /// Cookie de la requete (SID)
        /// </summary>
        public Dictionary<string, string> Cookies
        {
            get { return cookies; }
        }

        readonly Dictionary<string, string> getParams = new Dictionary<string, string>(5);
        readonly Dictionary<string, string> postParams = new Dictionary<string, string>(5);
        readonly Dictionary<string, string> cookies = new Dictionary<string, string>(1);

        /// <summary>
        /// Instance du serveur
        /// </summary>
        public HttpServer ServerInstance { get { return serverInstance; } }

        /// <summary>
        /// Socket client
        /// </summary>
		public TcpClient client;

        /// <summary>
        /// Flux de donnees
        /// </summary>
        public NetworkStream networkStream { get { return ns; } }

        public MemoryStream ms;

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="serverInstance">Serveur</param>
        /// <param name="client">Socket client</param>
        public HttpRequest(HttpServer serverInstance, TcpClient client)
        {
            // Shares the same dictionaries, so values filled later by Process are visible through
            // AllParams.
            this.AllParams = new CAllParams(this.postParams, this.getParams);
            this.nContentLength = 0;
            ns = client.GetStream();
            this.client = client;
            this.serverInstance = serverInstance;
            ms = new MemoryStream(1024);
        }

        /// <summary>
        /// Definit la methode GET parmis GET ou POST
        /// </summary>
        private string httpMethod;
        public string HttpMethod { get { return httpMethod; } }

        /// <summary>
        /// Chemin de la resource demandee
        /// </summary>
        protected string requestedPath;
        public string sRequestedPath { get { return requestedPath; } }

        /// <summary>
        /// If-Modified-Since
        /// </summary>
        private string sifModified;
        public string sIfModified { get { return sifModified; } }

        /// <summary>
        /// Content Type
        /// </summary>
        private string contentType;
        public string ContentType { get { return contentType; } }

        /// <summary>
        /// User Agent Pixels
        /// </summary>
        private string uaPixels;
        public string UaPixels { get { return uaPixels; } }

        /// <summary>
        /// User Agent
        /// </summary>
        private string sUserAgent;
        public string SUserAgent { get { return sUserAgent; } }

        /// <summary>
        /// Connection
        /// </summary>
        protected string sConnection;

        /// <summary>
        /// Referer de la requete
        /// </summary>
        protected string sReferer;

        /// <summary>
        /// Longueur de contenu
        /// </summary>
        int nContentLength;
        public int ContentLength { get { return nContentLength; } }

        bool keepAlive;

        /// <summary>
        /// Est ce que la connexion reste ouverte ?
        /// </summary>
        public bool KeepAlive { get { return keepAlive; } }

        /// <summary>
        /// Le host (devrait etre remplis tout le temps sauf requete HTTP 1.0)
        /// </summary>
        public String host;

        // Processus une requete d'entree
        public void Process()
        {
            // ms.getBuffer() aussi marcherait
            string s = Encoding.GetEncoding(1252).GetString(ms.ToArray(), 0, (int)ms.Length);
            // Splits on '\r' only. The '\n' that follows each break is then trimmed from the start
            // of the next piece.
            string[] lines = s.Split(new char[] { '\r' });
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].TrimStart(new char[] { '\n', '\r' });
                serverInstance.WriteToEventLog(222, lines[i], true);
            }
            ms.Close();
            ms = null;

            // Pas d'en tete ?
            if (lines.Length == 0)
                throw new Exception("Not an HTTP header");

            string requestLine;
            Match match;

            // Recuperation du chemin
            requestLine = lines[0];
            match = regRequest.Match(requestLine);

            if (match.Success)
            {
                httpMethod = match.Result("${method}").ToUpper();

                if (httpMethod != "GET" && httpMethod != "POST")
                    throw new Exception("Unexpected HTTP method : "+httpMethod);
                requestedPath = match.Result("${path}");

                // Analyse des parametres
                int ques = -1;
                int ques2 = -1;
                // A literal '?' wins. Otherwise an encoded "%3f" (in any case) also starts the
                // query, and its three characters are skipped.
                if ((ques = requestedPath.IndexOf('?')) != -1 || (ques2 = requestedPath.ToLower().IndexOf("%3f")) != -1)
                {
                    var newq = requestedPath;
                    if (ques == -1)
                        ques = ques2;

                    requestedPath = newq.Substring(0, ques);
                    newq = newq.Substring(ques + ((ques2==-1) ? 1 : 3));

                    readParams(newq, getParams);
                }

                // Retour de l'encodage de l'URL (avec des %xx au lieu de tous les caractères normaux)
                Uri test = new Uri("file://" + requestedPath.Replace(".", ".0"));
                requestedPath = test.LocalPath.Replace(".0", ".");
            }
            else
                throw new Exception("Not a valid HTTP header");
            
            string cookieLine = null;

            // Analyse de l'en-tete avec expressions regulieres
            for (int i = 1; i < lines.Length; i++)
            {
                match = regHeader.Match(lines[i]);
                if (match.Success)
                {
                    // Header names are matched without regard to case. A repeated header keeps its
                    // last value.
                    switch (match.Result("${name}").ToLower())
                    {
                        case "if-modified-since":
                            sifModified= match.Result("${value}");
                            break;
                        case "cookie":
                            cookieLine = match.Result("${value}");
                            break;
                        case "referer":
                            sReferer = match.Result("${value}");
                            break;
                        case "user-agent":
                            sUserAgent = match.Result("${value}");
                            break;
                        case "connection":
                            sConnection = match.Result("${value}");
                            break;
                        case "content-length":
                            // int.Parse throws on a non-numeric value, which aborts Process.
                            nContentLength = int.Parse(match.Result("${value}"));
                            break;
                        case "content-type":
                            contentType = match.Result("${value}");
                            break;
                        case "ua-pixels":
                            uaPixels = match.Result("${value}");
                            break;
                        case "host":
                            this.host = match.Result("${value}");
                            break;

                    }
                }
            }

            // Header values are matched without regard to case: "keep-alive" turns it on too.
            if (sConnection != null && sConnection.ToLower() == "keep-alive")
                keepAlive = true;

            if (cookieLine != null)
            {
                String[] cookiesList = cookieLine.Split(new char[] { ';' });
                foreach (string param in cookiesList)
                {
                    // Split at the first '=' only, as a value may hold more; a repeated name keeps
                    // its last value.
                    string[] couple = param.Trim().Split(new char[1] { '=' }, 2);
                    if (couple.Length == 1)
                        cookies[UrlDecode(couple[0])] = null;
                    else
                        cookies[UrlDecode(couple[0])] = UrlDecode(couple[1]);
                }
            }

            // recuperation du cookie SID
            {
                String sid = null;
                // A SID in the query string takes precedence over the SID cookie.
                if (GetParams.ContainsKey("SID"))
                    sid = GetParams["SID"];
                else if (Cookies.ContainsKey("SID"))
                    sid = Cookies["SID"];

                if (sid != null)
                {
                    // The session only comes back if the SID exists and the client IP matches the
                    // one it was opened from. Otherwise session stays null.
                    Session sess = this.serverInstance.sessions.getSessionFromSID(sid, Utils.ClientIP.getClientIP(this.client));
                    session = sess;
                }

                // Recuperation des donnees POST
                // The media type alone is compared, so a charset parameter after it is allowed.
                if (nContentLength != 0 && ContentType != null && ContentType.Split(';')[0].Trim().ToLower() == "application/x-www-form-urlencoded")
                {
                    if (nContentLength < 0)
                        throw new Exception("Invalid Content-Length : " + nContentLength);

                    MemoryStream postData = new MemoryStream();
                    // The buffer is at most 8 KB. A body of 100 bytes gets a 100-byte buffer.
                    byte[] buffer = new byte[Math.Min(nContentLength, 8192)];
                    int read = 0;
                    while (read < nContentLength)
                    {
                        int n = ns.Read(buffer, 0, Math.Min(buffer.Length, nContentLength - read));
                        // A stream that closes early leaves a short body, and whatever arrived is
                        // still parsed.
                        if (n <= 0)
                            break;
                        postData.Write(buffer, 0, n);
                        read += n;
                    }

                    string postString = Encoding.UTF8.GetString(postData.GetBuffer(), 0, (int)postData.Length);
                    readParams(postString, postParams);
                }
            }
        }

        protected static void readParams(String queryString, Dictionary<string, string> parameters)
        {
            string[] parametersStr = queryString.Split(new char[] { '&' });
            foreach (string param in parametersStr)
            {
                string[] couple = param.Split(new char[1] { '=' });

                // "a" gives a null value and "a=b" a pair. "a=b=c" throws; a repeated key keeps
                // its last value.
                if (couple.Length == 1 && couple.Length != 2)
                    parameters[UrlDecode(couple[0])] = null;
                else if (couple.Length == 2)
                    parameters[UrlDecode(couple[0])] = UrlDecode(couple[1]);
                else
                    throw new Exception("Invalid query string");
            }
        }

        /// <summary>
        /// Renvoie l'URL decoded avec des %00
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static String UrlDecode(String url)
        {
            String ret = null;
            // '+' becomes a space before the %xx sequences are decoded, as in form encoding.
            ret = Uri.UnescapeDataString(url.Replace("+", " "));
            return ret;
        }
    }
}

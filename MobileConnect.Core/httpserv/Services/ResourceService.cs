/*
 * Serves static files from the res/public folder under the application path: the request path is
 * turned into a relative name, checked segment by segment against the folder tree, and returned
 * through a FileResponse with caching allowed, or a NOT_FOUND ErrorResponse when the check fails.
 */
using System;
using System.IO;
using httpserv.Responses;

namespace httpserv.Services
{
    class ResourceService : Service
    {
        static string resourcespath = Util.AppPath.getAppPath() + "/res/public/";

        public ResourceService()
            : base()
        {

        }

        /// <summary>
        /// Verifie que le chemin donne n'est pas exterieur a resourcespath (genre ../../mots de passe.txt...)
        ///            et qu'il existe
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string validatePathInput(string basePath, string file)
        {
            // Each segment must equal, with exact case, the name of an entry listed in the current
            // directory: middle segments must be subdirectories and only the last may be a file.
            // "img/logo.png" gives "/img/logo.png"; a last segment naming a directory, an empty
            // segment or any unmatched name gives null.
            string ret = "";
            bool exists = false;
            string path = file;
            string[] names = path.Split(new char[] { '/' });

            System.IO.DirectoryInfo dir = new DirectoryInfo(basePath);
            for (int i = 0; i < names.Length && dir != null; i++)
            {
                DirectoryInfo[] subDirs = dir.GetDirectories();
                FileInfo[] files = dir.GetFiles();
                dir = null;
                for (int j = 0; j < subDirs.Length; j++)
                {
                    if (subDirs[j].Name == names[i])
                    {
                        dir = subDirs[j];
                        ret += "/" + subDirs[j].Name;
                        break;
                    }
                }

                if (dir == null && i == names.Length - 1)
                {  
                    // il faut verifier par contre si c'est un fichier
                    for (int j = 0; j < files.Length; j++)
                    {
                        if (files[j].Name == names[i])
                        {
                            exists = true;
                            ret += "/" + files[j].Name;
                            break;
                        }
                    }
                }
            }

            if (!exists)
                return null;

            return ret;
        }

        public override bool Exec()
        {
            string toRun = ResourceService.resourcespath;
            string requestedPath = this.Request.sRequestedPath;
            // Leading and trailing slashes are dropped, so a request for "/" falls back to
            // default.html.
            string path = requestedPath.Trim(new char[] { '/' });
            if (path == "")
                path = "default.html";

            bool must_deploy = false;
            // A .deploy suffix is rewritten before the lookup: "setup.exe.deploy" becomes
            // "setup.reversed" and "x.dll.deploy" becomes "x.reversedlib", and must_deploy is
            // passed on to FileResponse.
            if (path.EndsWith(".exe.deploy"))
            {
                int epos = path.LastIndexOf(".exe.deploy");
                path = path.Substring(0, epos) + ".reversed";
                must_deploy = true;
            }
            else if (path.EndsWith(".dll.deploy"))
            {
                int epos = path.LastIndexOf(".dll.deploy");
                path = path.Substring(0, epos) + ".reversedlib";
                must_deploy = true;
            }

            path = ResourceService.validatePathInput(toRun, path);
            if (path == null)
            {
                // ERROR
                ErrorResponse resp = new ErrorResponse(this.Request, Response.ResponseType.NOT_FOUND);
                return sendResponse(resp);
            }

            toRun += path;
            FileResponse resp2 = new FileResponse(this.Request, toRun, must_deploy);
            // The client's If-Modified-Since value is passed along unparsed.
            resp2.sDateModified = this.Request.sIfModified;
            resp2.allowCache = true;
            this.response = resp2;
            return sendResponse(resp2);
        }
    }
}

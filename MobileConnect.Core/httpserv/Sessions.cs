using System;
using System.Collections.Generic;

namespace httpserv
{
    /// <summary>
    /// In-memory store of sessions keyed by SID. Every access to sessionList is under its own lock.
    /// </summary>
    public class Sessions
    {
        protected HttpServer serverInstance;
        Dictionary<string, Session> sessionList = new Dictionary<string, Session>(10);

        public Sessions(HttpServer parent)
        {
            serverInstance = parent;
        }

        /// <summary>
        /// Interne - Ouverture d une session
        /// </summary>
        /// <param name="user">Utilisateur</param>
        /// <param name="IP">IP du client</param>
        /// <returns></returns>
        protected Session openSession(User user, string IP)
        {
            string sid="";
            // A GUID with its dashes removed gives a 32-character hex SID.
            sid = Guid.NewGuid().ToString().Replace("-", "");
            Session session = new Session(sid, IP, user);
            lock (sessionList)
            {
                sessionList.Add(sid, session);
            }

            return session;
        }

        /// <summary>
        /// Connecte un utilisateur
        /// </summary>
        /// <param name="username">Login</param>
        /// <param name="password">Password</param>
        /// <param name="IP">IP du client</param>
        /// <returns>null si plantage</returns>
        public Session login(String username, String password, string IP)
        {
            // An unknown user and a wrong password both return null, so the caller cannot tell
            // them apart.
            User user = this.serverInstance.users.getUserByName(username);

            if (user == null)
                return null;

            if (!user.isPasswordValid(password))
                return null;

            // login OK, ouverture de session
            Session session = openSession(user, IP);

            return session;
        }

        /// <summary>
        /// Connecte un utilisateur
        /// </summary>
        /// <param name="username">Login</param>
        /// <param name="hash">Hash du password</param>
        /// <param name="IP">IP du client</param>
        /// <returns>null si plantage</returns>
        public Session loginHash(String username, String hash, string IP)
        {
            User user = this.serverInstance.users.getUserByName(username);

            if (user == null)
                return null;

            if (!user.isPasswordHashValid(hash))
                return null;

            // login OK, ouverture de session
            Session session = openSession(user, IP);

            return session;
        }

        /// <summary>
        /// Supprime les vieilles sessions
        /// </summary>
        /// <param name="sid">Sid a ignorer</param>
        public void cleanUp(String sid)
        {
            // Works on a copied array, so entries can be removed from the dictionary while
            // looping.
            lock (sessionList)
            {
                Session[] sessions = new Session[sessionList.Count];
                sessionList.Values.CopyTo(sessions, 0);
                for (int i = 0; i < sessions.Length; i++)
                {
                    // Sessions idle for more than 600 seconds (10 minutes) are dropped. An expired
                    // session is removed even when it is the sid being refreshed.
                    if ((DateTime.Now - sessions[i].dtLastActivity) > TimeSpan.FromSeconds(600))
                    {
                        sessionList.Remove(sessions[i].sid);
                    }
                    else if (sessions[i].sid == sid)
                    {
                        // Only the requested sid gets its activity time refreshed. This happens
                        // before the IP is checked.
                        sessions[i].dtLastActivity = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Recupere une session depuis un SID
        /// </summary>
        /// <param name="sid">SID</param>
        /// <param name="IP">IP du client</param>
        /// <returns>L'objet session</returns>
        public Session getSessionFromSID(String sid, String IP)
        {
            // Expiry runs on every lookup, so a stale SID is gone before the lookup.
            cleanUp(sid);

            Session session = null;

            lock (sessionList)
            {
                if (sessionList.ContainsKey(sid))
                {
                    session = sessionList[sid];
                }
            }

            if (session != null)
            {
                // An IP mismatch returns null but leaves the session in place for its real owner.
                if (session.IP == IP)
                {
                    return session;
                }
            }

            return null;
        }
    }
}

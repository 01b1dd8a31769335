using System;
using System.Collections.Generic;

namespace httpserv
{
    /// <summary>
    /// Represente une session utilisateur (SID)
    /// </summary>
    public class Session
    {
        /// <summary>
        /// User associé a la session
        /// </summary>
        public User user;
        /// <summary>
        /// Date de la dernière activité
        /// </summary>
        public DateTime dtLastActivity;
        /// <summary>
        /// Identifiant de session
        /// </summary>
        public string sid;
        /// <summary>
        /// Adresse IP de l'utilisateur
        /// </summary>
        public string IP;

        /// <summary>
        /// Paramètres arbitraires de la session
        /// </summary>
        public Dictionary<string, string> parameters;

		/// <summary>
		/// dtLastActivity starts at creation, so a session never used again expires 600 seconds
		/// later.
		/// </summary>
		public Session(string sid, string IP, User user)
		{
            this.user = user;
            this.sid = sid;
            this.IP = IP;
            this.dtLastActivity = DateTime.Now;
            // parameters always starts empty and is never null.
            this.parameters = new Dictionary<string, string>();
		}
    }
}

using System;
using System.Net.Sockets;
using System.Reflection;
using httpserv.Responses;


namespace httpserv.Services
{
	/// <summary>
	/// Default service for HTTP apps subdirectories or for repository
	/// </summary>
	public abstract class Service
	{
		private HttpRequest request;
		public HttpRequest Request
		{
			set
			{
				if (request == null)
				{
					request = value;
				}
				else
					throw new Exception();
			}
			get { return request; }
		}

		public Responses.Response response;

		/// <summary>
		/// Live services overrides this method. The service receives the request and sends a response.
		/// The reponse is stored if the Service needs data from it.
		/// </summary>
		public abstract bool Exec();

		public Service()
		{
		}

		/// <summary>
		/// This method determines the service to use regarding the path requested
		/// </summary>
		/// <returns>Built Service object</returns>
		public static Service getService(HttpRequest request)
		{
			string[] s = request.sRequestedPath.Split('/');
			if (s[0] != "")
				throw new Exception();
			switch (s[1])
			{
				case "authent":
					AuthentService serv = new AuthentService();
					serv.request = request;
					return serv;
			}
			Assembly w = null;
			if (request.ServerInstance.slServices.TryGetValue(s[1], out w))
			{
				// subdirectory is one of the apps
				Type[] wt = w.GetTypes();
				int wtindex = -1;
				for (int i = 0; i < wt.Length; i++)
				{
					if (wt[i].IsSubclassOf(typeof(Service)))
					{
						wtindex = i;
						break;
					}
				}
				if (wtindex == -1)
					throw new Exception("The loaded assembly does not implement the Service class");
				Service serv = (Service)Activator.CreateInstance(wt[wtindex]);
				serv.request = request;
				return serv;
			}
			else
			{
				// Returns file with appropriate rights
				ResourceService serv2 = new ResourceService();
				serv2.request = request;
				return serv2;
			}
		}

		/// <summary>
		/// Sends a HTTP Response
		/// </summary>
		public bool sendResponse(Response r)
		{
			response = r;
			return r.Send();
		}
	}

	/// <summary>
	/// Service overriden by the login app located in authent directory
	/// </summary>
	class AuthentService : Service
	{
		public AuthentService()
		{
		}

		public override bool Exec()
		{
			Responses.Response rep = null;

			// A request for the help page gets it from AuthentResponse, whatever its method.
			if (Request.AllParams["help"] == null && (Request.HttpMethod == "POST" || (Request.HttpMethod == "GET" && Request.AllParams["user"] != null)))
			{
				// Fetch login/password
				string username = Request.AllParams["user"];
				string pwd = Request.AllParams["pwd"];
				string hash = Request.AllParams["hash"];
				string premium = Request.AllParams["premium"];
				Session session = null;
				if (username != null)
				{
					if (pwd != null || hash != null)
					{
						username = username.ToLower();
						User user = Request.ServerInstance.users.getUserByName(username);
						if (user != null)
						{
							string clientip = Utils.ClientIP.getClientIP(Request.client);
							if (pwd != null)
							{
								session = Request.ServerInstance.sessions.login(username, pwd, clientip);
							}
							else
							{
								session = Request.ServerInstance.sessions.loginHash(username, hash, clientip);
							}
							if (session != null && premium == "true")
							{
								session.parameters["premium"] = "true";
							}
						}
					}
				}
				// 1- Create a session if password is correct
				if (session != null)
				{
					rep = new ErrorResponse(Request, Responses.Response.ResponseType.MOVED_PERMANENTLY);
					rep.newLocation = "/";
					string returnurl = Request.AllParams["returnurl"];
					// Only a path on this server is followed, so a login cannot lead to another site.
					if (returnurl != null && returnurl.StartsWith("/") && !returnurl.StartsWith("//") && !returnurl.StartsWith("/\\"))
					{
						rep.newLocation = returnurl;
					}

					rep.sAuthent = session.sid;
				}
				else
				{
					rep = new ErrorResponse(Request, Responses.Response.ResponseType.ACCESS_FORBIDDEN);
				}
			}

			// 2- Display authent form
			if (rep == null)
			{
				rep = new AuthentResponse(Request);
			}

			rep.Send();
			this.response = rep;
			return true;
		}
	}
}

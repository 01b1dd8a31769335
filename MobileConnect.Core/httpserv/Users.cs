using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Text;
using Util;

namespace httpserv
{
	/// <summary>
	/// Manages list of users in readonly mode
	/// </summary>
	public class Users
	{
		private SortedList<string, User> userList = new SortedList<string, User>();
		private User anonymousUser;

		HttpServer serverInstance;

		public Users(HttpServer parent)
		{
			serverInstance = parent;
			try
			{
				// Disposed when the try block is left, by an exception as well.
				using XmlTextReader reader = new XmlTextReader(AppPath.getAppPath() + "/res/users.xml");
				reader.XmlResolver = null;
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							case "user":
								{
									string username = null;
									string password = null;
									reader.MoveToFirstAttribute();
									do
									{
										if (reader.Name == "name")
										{
											username = reader.ReadContentAsString().ToLower();
										}
										else if (reader.Name == "password")
										{
											password = reader.ReadContentAsString();
										}
									} while (reader.MoveToNextAttribute());
									// rewind in order to continue on the same depth as user
									reader.MoveToElement();

									if (username != null && password != null)
									{
										if (userList.ContainsKey(username))
											throw new Exception("User name defined more than once : " + username);

										userList.Add(username, new User(username, password));

										if (reader.ReadToDescendant("authorizations"))
										{
											if (reader.MoveToFirstAttribute())
											{
												if (reader.Name == "isAdmin" && reader.ReadContentAsBoolean())
												{
													userList[username].IsAdmin = true;
												}
												// rewind in order to continue on the same depth as user
												reader.MoveToElement();
											}
											// The first authorization is a child, the next ones are its siblings.
											bool found = reader.ReadToDescendant("authorization");
											while (found)
											{
												if (reader.MoveToFirstAttribute())
												{
													if (reader.Name == "name")
													{
														userList[username].addAuthorization(reader.ReadContentAsString());
													}
													// rewind in order to continue on the same depth as user
													reader.MoveToElement();
												}
												found = reader.ReadToNextSibling("authorization");
											}
										}
									}
									break;
								}
						}
					}
				}
				reader.Close();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Error occurred while reading users: " + ex.Message);
			}
			// Anonymous user
			anonymousUser = new User("anonymous", "");
			anonymousUser.IsAdmin = false;
			userList.Add("anonymous", anonymousUser);
		}

		public User getAnonymousUser()
		{
			return anonymousUser;
		}

		/// <summary>
		/// return a user given its name (not case sensitive)
		/// returns null if no such user was found
		/// </summary>
		public User getUserByName(string name)
		{
			name = name.ToLower();
			if (!userList.ContainsKey(name))
				return null;
			return userList[name];
		}
	}

	/// <summary>
	/// Represents one user in the users list
	/// </summary>
	public class User
	{
		private string username;
		public string Username
		{
			get { return username; }
		}

		/// <summary>
		/// after password is loaded in memory, no need to copy (string is immutable)
		/// </summary>
		private string password;

		/// <summary>
		/// Default admin functions
		/// </summary>
		private bool isAdmin;

		public bool IsAdmin
		{
			get { return isAdmin; }
			set { isAdmin = value; }
		}
		
		
		
		/// <summary>
		/// contains a LIST of authorization for files or services (can be prefixed with a *, an extension or a foldername)
		/// </summary>
		private List<string> authorizations = new List<string>();

		public User(string username, string password)
		{
			this.username = username;
			this.password = password;
		}

		public void addAuthorization(string authorization)
		{
			authorizations.Add(authorization);
		}

		/// <summary>
		/// return true if user has this authorization
		/// </summary>
		public bool hasAuthorization(string authorization)
		{
			return authorizations.Contains(authorization);
		}

		public bool isPasswordValid(string password)
		{
			return password == this.password;
		}
		public bool isPasswordHashValid(string hash)
		{
			return hash == getHash( password);
		}
		public string getPasswordHash()
		{
			return getHash(password);
		}

		public static string getHash(string txt)
		{
			System.Security.Cryptography.SHA1 serv = System.Security.Cryptography.SHA1.Create();
			byte[] data = System.Text.Encoding.UTF8.GetBytes(txt);
			byte[] result = serv.ComputeHash(data);
			string passwd_hash = "";
			for (int i = 0; i < result.Length; i++)
			{
				passwd_hash += result[i].ToString("X2");
			}
			return passwd_hash;
		}
	}
}

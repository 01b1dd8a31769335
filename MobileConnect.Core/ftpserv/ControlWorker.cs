/*
 * Serves one FTP control connection. run checks the client's address and sends a greeting, then
 * reads CRLF-terminated commands in a loop and answers each one with numeric replies through
 * sendResponse. Client paths go through getPhysicalDirectory and validatePathInput, which resolve
 * only names that already exist under the static baseDir; names being created are checked with
 * validatePathSyntax instead. Listings and file contents travel over a separate IDataConnection
 * set up by PASV or PORT, which transfer commands close and drop afterwards. lastCmd and
 * lastParameters carry REST and RNFR into the command that comes right after them.
 */
namespace ftpserv
{
	using System;
	using System.IO;
	using System.Globalization;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using System.Text;

    using httpserv;
    using httpserv.Utils;

	/// <summary>
	/// Worker class responsible for handling a single ftp client (control connection).
	/// </summary>
	class ControlWorker : IDisposable
	{
		/// <summary>
		/// Control socket for this client; closed by Dispose or when run exits early on the address
		/// check.
		/// </summary>
		public TcpClient		tcpClient = null;
        /// <summary>
        /// Taken from the owning FTP server in the constructor; supplies the address check,
        /// sessions and logging.
        /// </summary>
        public HttpServer httpServer;
		public FtpServerWorker	ftpServerWorker;

		/// <summary>
		/// At most one data channel at a time: PASV or PORT replaces it, and LIST, NLST, RETR and
		/// STOR close it and set it to null when they finish.
		/// </summary>
		IDataConnection			dataConnection;
		/// <summary>
		/// Kept from USER until PASS so both can be checked together; starts empty so PASS without
		/// USER still has a string to compare.
		/// </summary>
		string					username = "";
		string					password;
		/// <summary>
		/// Set at the end of every loop pass, so REST and RNFR only affect the command that
		/// directly follows them.
		/// </summary>
		string					lastCmd;
		string					lastParameters;
		/// <summary>
		/// Holds the value returned by getPhysicalDirectory, which ends in "/" for directories, so
		/// relative names can be appended to it directly.
		/// </summary>
		string					currentDirectory = "/";
		/// <summary>
		/// Static, so it is shared by every control worker; all client paths are resolved
		/// underneath it.
		/// </summary>
		public static string	baseDir = "/";
		string					currentType = "A";

		/// <summary>
		/// Filled at the start of run so every log line carries the client's address.
		/// </summary>
		string clientIP = "";

		/// <summary>
		/// Initialises a new instance of the <see cref="ControlWorker"/> class.
		/// </summary>
		public ControlWorker(TcpClient client, FtpServerWorker ftpServerWorker)
		{
			this.tcpClient = client;
			this.ftpServerWorker = ftpServerWorker;
            this.httpServer = ftpServerWorker.ftpServer.httpServer;
		}

		/// <summary>
		/// Disposes and releases network resources.
		/// </summary>
		public void Dispose()
		{
			// run also closes these when its loop ends; Dispose covers a worker that is torn down
			// from outside.
			if (tcpClient != null) tcpClient.Close();
			if (dataConnection != null) dataConnection.Dispose();
		}

		/// <summary>
		/// Sends a response code and text to the client via the <paramref name="strm"/> stream.
		/// </summary>
		/// <param name="strm">Client control stream.</param>
		/// <param name="code">Response code.</param>
		/// <param name="txt">Response string.</param>
		/// <remarks>If the <paramref name="code"/> is negative, this function will send a multi-line message with <c>code</c> absolute value. The last line will indicate the same <c>code</c> but with real (positive) sign.</remarks>
		public void sendResponse(System.IO.Stream strm, int code, string txt)
		{
			// A negative code produces a continuation line, for example -230 sends "230-text"; the
			// closing line must then be sent with the positive code.
			string line=null;

			if ( code >= 0 )
				line = code + " " + txt + "\r\n";
			else
				line = -code + "-" + txt + "\r\n";

			byte[] buff = System.Text.Encoding.UTF8.GetBytes(line);
			// Only 5xx replies are logged, so the log records failures without the normal traffic.
			if (code >= 500 && code < 600) writeLog("ERROR : " + txt);
			strm.Write(buff, 0, buff.Length);
		}

		/// <summary>
		/// Reads a request from the client.
		/// </summary>
		/// <param name="strm">Client control stream.</param>
		/// <returns>String containing the request.</returns>
		/// <exception cref="Exception">Connection closed by control station.</exception>
		public string readRequest(System.IO.Stream strm)
		{
			bool done=false;

			// Collects the raw bytes so the finished line is decoded as UTF-8 in one go and
			// multi-byte characters are never split.
			MemoryStream ms = new MemoryStream(1024);
			// st is a small state machine: 0 means no CR yet, 1 means CR was just seen, 2 means CR
			// LF was found. A bare LF therefore does not end the line.
			int st=0;

			while (!done) 
			{
				int b=strm.ReadByte();
				if (b!=-1) 
				{
					if (st==0 && b==13) st=1;
					else if (st==1 && b==10) st=2;
					else st=0;

					// The CR LF bytes stay in the result, and run strips them by length.
					ms.WriteByte((byte)b);
					if (st==2) done=true;
				}
				else throw new Exception("End of stream reached");
			}

			// GetBuffer returns the whole backing array, which can be longer than the data, so
			// decoding stops at ms.Length.
			byte[] allBytes = ms.GetBuffer();
			return System.Text.Encoding.UTF8.GetString(allBytes, 0, (int)ms.Length);
		}

		/// <summary>
		/// Gets the physical directory for the file or folder on the server.
		/// </summary>
		/// <param name="logicalDir">Logical file or path on the file system.</param>
		/// <returns>Physical directory path for file or folder on server.</returns>
		public string getPhysicalDirectory(string logicalDir)
		{
			// A null result means some part of the path does not exist under baseDir; it becomes
			// an exception, and command handlers turn that into a 550 reply.
			string input = validatePathInput( baseDir, logicalDir);
			if ( input == null ) throw new Exception("Path not valid");
			
			// For example, with baseDir "/" and an existing file "/docs/a.txt", input is
			// "docs/a.txt" and the result is "/docs/a.txt"; for the directory "docs" the result is
			// "/docs/".
			return baseDir + input;
		}

		/// <summary>
		/// Verifies that the format/syntax of the file is valid.
		/// </summary>
		/// <param name="filename">File to check.</param>
		/// <returns>Adjusted path.</returns>
		/// <exception cref="Exception">Invalid path syntax.</exception>
		public static string validatePathSyntax(string filename)
		{
			// Backslashes are turned into slashes first so both separators are checked the same
			// way; for example "dir\new" becomes "dir/new".
			filename = filename.Replace('\\','/');
			string[] paths = filename.Split(new char[] {'/'});
			for ( int i=0; i<paths.Length; i++ )
			{
				string p = paths[i];
				// Rejects any part starting with ".." or ending with ".", which includes "." and
				// "..", and any part containing one of the listed characters.
				if ( p.StartsWith("..") || p.EndsWith(".") || p.IndexOfAny(new char[] {'#', '<', '>', ':', '?', '*', '|'}) != -1 ) throw new Exception("Invalid path syntax");
				// An empty part is allowed only at the ends, so a leading or trailing slash passes
				// but "a//b" is rejected.
				if ( p == "" && i != 0 && i != paths.Length-1 ) throw new Exception("Invalid path syntax");
			}
			return filename;
		}

		/// <summary>
		/// Validates the path input.
		/// </summary>
		/// <param name="basePath">The current working dir.</param>
		/// <param name="file">The file or directory name to check.</param>
		/// <returns></returns>
		public static string validatePathInput( string basePath, string file)
		{
			// Leading and trailing slashes are trimmed, so "/", "" and "\" all mean the root.
			file = file.Replace('\\', '/').Trim(new char[] {'/'});
			if ( file == "" ) return ""; // Caller asked to validate the root path

			string validName = "";
			string[] paths = file.Split(new char[] {'/'});

			DirectoryInfo di = new DirectoryInfo(basePath);
			bool bFile = false;
			// Walks one part per step, matching only real directory entries with ordinal,
			// case-sensitive comparison; di becomes null as soon as a part is not a directory,
			// which ends the walk.
			for ( int i=0; i<paths.Length && di != null; i++ )
			{
				DirectoryInfo[] ad = di.GetDirectories();
				FileInfo[] af = di.GetFiles();
				di = null;
				for ( int n=0; n<ad.Length; n++ )
				{
					if ( ad[n].Name == paths[i] )
					{
						di = ad[n];
						validName = validName + "/" + ad[n].Name;
						break;
					}
				}
				// Only the last part may be a file, so "a.txt/x" cannot match.
				if ( di == null && i == paths.Length-1 )
				{
					for ( int n=0; n<af.Length; n++ )
					{
						if ( af[n].Name == paths[i] )
						{
							validName = validName + "/" + af[n].Name;
							bFile = true;
							break;
						}
					}
				}
			}
			validName = validName.Trim(new char[] {'/'});
			// Each matched name is added to validName, so any missing part makes it differ from
			// the input and the whole path is refused.
			if ( validName != file ) return null;
			// Directories get a trailing "/" so callers can append a child name directly.
			return validName + (bFile ? "" : "/");
		}

		/// <summary>
		/// Sort comparisons by name using the current culture; LIST uses them to order directories
		/// and files.
		/// </summary>
		public static int compareDI(DirectoryInfo di1, DirectoryInfo di2)
		{
			return di1.Name.CompareTo(di2.Name);
		}

		public static int compareFI(FileInfo fi1, FileInfo fi2)
		{
			return fi1.Name.CompareTo(fi2.Name);
		}

		/// <summary>
		/// Writes the <paramref name="s"/> to the logger.
		/// </summary>
		/// <param name="s">String to log.</param>
		private void writeLog(string s)
		{
            httpServer.WriteLog(-1, "FTP", s, "", clientIP);
		}

		/// <summary>
		/// True only for addresses in the IPv4 link-local range 169.254.x.x, by text prefix.
		/// </summary>
		private bool isCableIp(String address)
		{
			return address.StartsWith("169.254");
		}

		/// <summary>
		/// Checks that a PORT target is the same host as the control peer, so data is only sent
		/// back to the client itself.
		/// </summary>
		private bool isControlClientAddress(IPAddress address)
		{
			IPEndPoint remote = tcpClient.Client.RemoteEndPoint as IPEndPoint;
			if (remote == null) return false;
			IPAddress client = remote.Address;
			// On a dual-stack socket the peer can appear as an IPv4-mapped IPv6 address; mapping
			// it back lets it equal the plain IPv4 address built from PORT.
			if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
			return client.Equals(address);
		}

		/// <summary>
		/// Each PORT field must fit in a byte, because the (byte) casts would otherwise wrap; for
		/// example 256 would become 0.
		/// </summary>
		private static bool isByteArray(int[] ints)
		{
			foreach (int v in ints)
			{
				if (v < 0 || v > 255) return false;
			}
			return true;
		}

		/// <summary>
		/// Main worker loops. Processed requests from client.
		/// </summary>
		public void run()
		{
			this.clientIP = ClientIP.getClientIP(tcpClient);

			// The connection is dropped without any reply unless the server authorizes the address
			// and it is link-local.
			if (!httpServer.isAuthorizedIp(clientIP) || !isCableIp(clientIP)) 
			{
				tcpClient.Close();
				return;
			}

			NetworkStream strm = null;

			try 
			{
				strm = tcpClient.GetStream();

				writeLog("Client connected");
                sendResponse(strm, 220, "MobileConnect FTP Server " + Util.Settings.VERSION);

				// The only state that survives between passes of the loop that decides access to
				// later commands; the session itself is local to each pass.
				bool authenticated = false;

                // The loop ends through exceptions (end of stream, QUIT, parse errors) or when the
                // worker's bRunning flag is cleared.
                while (ftpServerWorker.bRunning) 
				{
                    // Static, so it holds the latest activity across all control connections.
                    FtpServer.lastAccess = DateTime.Now;

					string request = readRequest(strm);
					int index = request.IndexOf(' ');
					string cmd=null;
					string parameters=null;

                    Session session = null;

					if (index != -1) 
					{
						cmd = request.Substring(0, index);
						// Skips the space and the trailing CR LF; for "USER bob\r\n" (length 10,
						// space at 4) this takes 10-4-3 = 3 characters from position 5, giving
						// "bob".
						parameters = request.Substring(index+1, request.Length-index-3);
					}
					else
					{
						// With no space only CR LF is removed and parameters stays null.
						cmd = request.Substring(0, request.Length-2);
					}

					// Command names are matched without regard to case, while parameters keep
					// their case.
					cmd = cmd.ToUpper();
					if (cmd == "USER") 
					{
						username = parameters;
						// Anonymous login is allowed only when the server enables it; unlike PASS,
						// this branch needs only a non-null session and does not check the admin
						// flag.
						if ( ftpServerWorker.ftpServer.AllowAnonymousAccess && username.ToLower() == "anonymous" ) {
							session = httpServer.sessions.login("anonymous", "", clientIP);
                            if (session != null)
                            {
                                authenticated = true;
                                sendResponse(strm, 230, "Logged in as anonymous user.");
                                writeLog("User logged in as anonymous.");
                            }
						} else {
							sendResponse(strm, 331, "Password required.");
						}
					}
					else if (cmd == "PASS") 
					{
						password = parameters;
						if ( username.ToLower() == "session" )
						{
							// Username "session", password = the session id
							session = httpServer.sessions.getSessionFromSID(password, clientIP);
						}
						else
						{
							session = httpServer.sessions.login(username, password, clientIP);
							if ( session == null )
							{
								// Retry using username and password as hash of the previous sid
								session = httpServer.sessions.loginHash(username, password, clientIP);
							}
						}

						// A valid session alone is not enough here: the user must also be an
						// admin.
						if(session != null && session.user.IsAdmin) 
						{
							authenticated = true;
							// Two continuation lines with -230 come before the final 230 line.
							sendResponse(strm, -230, "MobileConnect FTP server. Warning: some FTP clients cache folders listings : don't forget to click on refresh to see the lastest folder content.");
							sendResponse(strm, -230, "This page has been loaded on " + System.DateTime.Now.ToLongDateString() + " at " + System.DateTime.Now.ToLongTimeString() + " (device local time).");
							sendResponse(strm, 230, "User logged in.");
							writeLog("User logged in as \"" + session.user.Username + "\"");
						}
						else 
						{
							sendResponse(strm, 530, "Invalid user name or password.");
							writeLog("Authentication failed");
						}
					}
					else if (cmd == "OPTS") 
					{
						// ignore anything, we only support utf8
						if ( parameters.ToLower() == "utf8 on" )
						{
							sendResponse(strm, 200, "OPTS UTF8 command successful - UTF8 encoding now ON.");
							writeLog("UTF8 supported");
						}
						else sendResponse(strm, 202, "Command not implemented: " + cmd);
					}

					else if ( authenticated ) // All the following commands are for authenticated usrs only
					{
						if (cmd == "NOOP") 
						{
							sendResponse(strm, 200, "noop command successful.");
						}

						else if (cmd == "QUIT") 
						{
							sendResponse(strm, 221, "Closing connection");
							// Throwing leaves the loop through the outer catch, which logs the
							// close and releases both streams.
							throw new Exception("QUIT");
						} 

						else if (cmd == "CWD") 
						{
							try 
							{
								string path = null;
								// A leading "/" means a path from the root; otherwise the name is
								// appended to currentDirectory, which already ends in "/".
								if ( parameters.StartsWith("/") ) path = getPhysicalDirectory(parameters);
								else path = getPhysicalDirectory(currentDirectory + parameters);
				
								if ( Directory.Exists(path) ) 
								{
									// Store the current directory for return value of PWD
									currentDirectory = path;
									sendResponse(strm, 200, "CWD command successful.");
								} 
								else sendResponse(strm, 550, "Directory not found.");
							} 
							catch (Exception ex) 
							{
								ex.ToString();
								sendResponse(strm, 550, "Directory not found.");
							}
						}

						else if (cmd == "CDUP") 
						{
							// For example "/docs/sub/" becomes "/docs/sub", the last slash is at
							// 5, and the result is "/docs/"; "/docs/" gives "/"; at the root, t is
							// empty, pos is -1 and the reply is 550.
							string t = currentDirectory.TrimEnd(new char[] {'/'});
							int pos = t.LastIndexOf('/');
							if ( pos != -1 ) 
							{
								currentDirectory = t.Substring(0, pos) + "/";
								sendResponse(strm, 200, "CDUP command successful : " + currentDirectory);
							}
							else sendResponse(strm, 550, "Requested action not taken");
						}
			
						else if (cmd == "TYPE") 
						{
							if (parameters == "I")
							{
								sendResponse(strm, 200, "TYPE set to I.");
								currentType = parameters;
							} 
							else if (parameters == "A")
							{
								sendResponse(strm, 200, "TYPE set to A.");
								currentType = parameters;
							}
							else 
								sendResponse(strm, 504, "Not implemented");
						}
			
						else if (cmd == "PASV") 
						{
							// A passive channel opened before and left unused is closed first.
							if (dataConnection != null) dataConnection.Close();
							// The listener runs on a background thread so the control loop can
							// reply 227 at once, and the thread does not keep the process alive on
							// exit.
							PasvWorker dc = new PasvWorker(ftpServerWorker.serverIP);
							dc.clientIP = clientIP;
							dataConnection = dc;
							int port = dc.Port;
				
							string dataip = ftpServerWorker.serverIP;
							// The 227 reply uses the h1,h2,h3,h4,p1,p2 form: the address dots
							// become commas and the port is split into high and low bytes, for
							// example port 50000 gives 195,80 since 195*256+80 = 50000.
							string pasv = dataip.Replace('.',',') 
								+ "," 
								+ port/256 + "," + port%256;

							Thread t = new Thread(dc.run);
							t.IsBackground = true;
							dc.t = t;
							t.Start();

							sendResponse(strm, 227, "Entering Passive Mode (" + pasv + ").");
							writeLog("Listening for PASV connection on port " + port);
						}

						else if ( cmd == "PORT" )
						{
							string[] values = parameters.Split(new char[] { ',' });
							int[] ints;
							// Requires exactly six comma-separated integers, each from 0 to 255.
							if ( values.Length != 6 || !TryParseArray(values, out ints) || !isByteArray(ints) )
							{
								sendResponse(strm, 501, "Bad PORT arguments.");
							}
							else if ( !isControlClientAddress(new IPAddress(new byte[] { (byte)ints[0], (byte)ints[1], (byte)ints[2], (byte)ints[3] })) )
							{
								sendResponse(strm, 500, "Illegal PORT command.");
							}
							else 
							{
								// Any earlier data channel is closed before a new connection is
								// made to the client.
								if (dataConnection != null) dataConnection.Close();
								// The port is rebuilt from the last two fields, for example 4,1
								// gives 4*256+1 = 1025.
								IPEndPoint ep = new IPEndPoint(new IPAddress(new byte[] { (byte)ints[0], (byte)ints[1], (byte)ints[2], (byte)ints[3] }), ints[4]*256+ints[5]);
                                try {
                                    var dc = new ActiveConnection(ep);
                                    // The connection is opened right away, so a client that is not
                                    // listening gets 500 here rather than at transfer time.
                                    dc.Open();
                                    dataConnection = dc;
                                    sendResponse(strm, 200, "Port accepted");
                                } catch (Exception) {
                                    sendResponse(strm, 500, "Failed to connect to port.");                                    
                                }
							}
						}

			
						else if (cmd == "LIST" ||  cmd == "NLST") 
						{
				
							try 
							{
								// Without an earlier PASV or PORT, dataConnection is null and the
								// exception raised here sends a 550 reply; a timeout after 4000 ms
								// gives the same reply.
								bool result = dataConnection.WaitForConnection(4000);
								if ( !result ) throw new Exception();

								writeLog("LIST directory " + currentDirectory);

								DirectoryInfo di = new DirectoryInfo(getPhysicalDirectory(currentDirectory));
								DirectoryInfo[] arrDir = di.GetDirectories();
								Array.Sort(arrDir, new Comparison<DirectoryInfo>(compareDI));
								FileInfo[] arrFi = null;

								sendResponse(strm, 150, "Opening data connection");
					
								// LIST and NLST send the same lines: directories first, marked
								// "<DIR>", then files with their size in bytes, each group sorted
								// by name.
								for (int i=0; i<arrDir.Length; i++) 
								{
									string file = getDate(arrDir[i].LastWriteTime) + " <DIR> " + arrDir[i].Name + "\r\n";
									byte[] data = System.Text.Encoding.UTF8.GetBytes(file);
									dataConnection.Write(data, 0, data.Length);
								}
                                arrDir = null;
				
								arrFi = di.GetFiles();
								Array.Sort(arrFi, new Comparison<FileInfo>(compareFI));

								for (int i=0; i<arrFi.Length; i++) 
								{
									string file = getDate(arrFi[i].LastWriteTime) + " " +
										arrFi[i].Length + " " +
										arrFi[i].Name + "\r\n";
									byte[] data = System.Text.Encoding.UTF8.GetBytes(file);
									dataConnection.Write(data, 0, data.Length);
								}
				
                                arrFi = null;
								sendResponse(strm, 226, "Transfer complete");
							} 
							catch (Exception ex) 
							{
								ex.ToString();
								sendResponse(strm, 550, "Error occurred: " + ex.Message);
							}
							// The channel is closed whether the listing worked or not, so the next
							// transfer needs a new PASV or PORT.
							if (dataConnection != null) dataConnection.Close();
							dataConnection = null;
			
						}
			
						else if (cmd == "RETR" ) 
						{
							FileStream sr = null;
							try 
							{
								dataConnection.WaitForConnection(4000);
					
								int restartPos = 0;
					
								// A REST offset counts only when REST was the command just before
								// this one.
								if (lastCmd == "REST") 
								{
									restartPos = int.Parse(lastParameters);
								}

								string file = null;
								if ( parameters.StartsWith("/") ) file = getPhysicalDirectory(parameters);
								else file = getPhysicalDirectory(currentDirectory + parameters);

								writeLog("RETRIEVE " + file);
				
								FileInfo fi = new FileInfo(file);
                                sr = fi.OpenRead();
                                // Sending starts at the restart offset, so a resumed download
                                // skips bytes the client already has.
                                sr.Position = restartPos;
				
								sendResponse(strm, 150, "Opening data connection");
				
								int n=0;
					
								byte[] buffer = new byte[32*1024];
								while (sr.Position < sr.Length) 
								{
									int read = sr.Read(buffer, 0, buffer.Length);
									dataConnection.Write(buffer, 0, read);
					
									n++; // for each 10 blocks, update last access
									// Every 10 blocks of 32 KB (about 320 KB) refreshes the shared
									// last-access time, so long transfers still count as activity.
									if (n%10==0) FtpServer.lastAccess = DateTime.Now;
								}
				
								sr.Close();

								sendResponse(strm, 226, "Transfer complete");
							}
							catch (Exception ex) 
							{
								ex.ToString();
								if (sr != null) sr.Close();
								sendResponse(strm, 550, "Access is denied");
							}

							if (dataConnection != null) dataConnection.Close();
							dataConnection = null;
						}

						else if ( cmd == "STOR" ) 
						{
							FileStream sw = null;
							try
							{
								dataConnection.WaitForConnection(4000);
				
								sendResponse(strm, 150, "Opening data connection");
				
								string file = null;
								// Only the parent must already exist (via getPhysicalDirectory);
								// the new name only has to pass validatePathSyntax, since
								// validatePathInput would refuse a name that does not exist yet.
								if ( parameters.StartsWith("/") ) file = getPhysicalDirectory("") + validatePathSyntax(parameters.TrimStart(new char[] {'/'}));
								else file = getPhysicalDirectory(currentDirectory) + validatePathSyntax(parameters);

								writeLog("STORE " + file);

								if (lastCmd == "REST") 
								{
                                    // A resumed upload opens the existing file, which throws and
                                    // sends 550 if it is missing, then cuts it to the offset so
                                    // new data replaces everything after it.
                                    sw = File.Open(file, FileMode.Open, FileAccess.ReadWrite);
									int restartPos = int.Parse(lastParameters);
                                    sw.Position = restartPos;
                                    sw.SetLength(restartPos);
								} 
								else 
								{
                                    // Without REST, any existing file is truncated and
                                    // overwritten.
                                    sw = File.Create(file);
								}
				
								int n=0;
								byte[] buffer = new byte[32*1024];
								while(true) 
								{
									int read = dataConnection.Read(buffer, 0, buffer.Length);
									// A read of 0 bytes means the client closed the data channel,
									// which marks the end of the upload.
									if (read==0) 
									{
										break;
									}
                                    sw.Write(buffer, 0, read);

									n++; // for each 10 blocks, update last access
									if (n%10==0) FtpServer.lastAccess = DateTime.Now;
								}
                                sw.Close();

								sendResponse(strm, 226, "Transfer complete");
							}
							catch (Exception ex)
							{
								ex.ToString();
								if (sw != null) sw.Close();
								sendResponse(strm, 550, "Access is denied");
							}
							if (dataConnection != null) dataConnection.Close();
							dataConnection = null;
						}

						else if ( cmd == "SIZE" ) 
						{           
                            try {
                                string filename = null;
                                if (parameters.StartsWith("/")) filename = getPhysicalDirectory(parameters);
                                else filename = getPhysicalDirectory(currentDirectory + parameters);

                                FileInfo f = new FileInfo(filename);

                                // The size is in bytes; a missing file already fails inside
                                // getPhysicalDirectory and gets 550.
                                sendResponse(strm, 213, f.Length.ToString());
                            } catch (Exception ex) {
                                ex.ToString();
                                sendResponse(strm, 550, "File unavailable");
                            }
						}

						else if ( cmd == "REST" ) 
						{
							int restart = int.Parse(parameters);
				
							sendResponse(strm, 350, "Restarting at " + restart);
						}

						else if ( cmd == "DELE" )
						{
							try
							{
                                string filename = null;
                                if (parameters.StartsWith("/")) filename = getPhysicalDirectory(parameters);
                                else filename = getPhysicalDirectory(currentDirectory + parameters);

								writeLog("DELETE " + filename);
					
								// A path that names a directory fails File.Exists and gets 550, so
								// DELE removes only files.
								if ( File.Exists(filename) ) File.Delete(filename);
                                else throw new Exception();
					
								sendResponse(strm, 250, "Requested action taken");
							}
							catch (Exception ex)
							{
                                ex.ToString();
								sendResponse(strm, 550, "Requested action not taken");
							}
						}

						else if ( cmd == "RMD" ) 
						{
							try 
							{
                                string path = null;
                                if (parameters.StartsWith("/")) path = getPhysicalDirectory(parameters);
                                else path = getPhysicalDirectory(currentDirectory + parameters);
                                
                                writeLog("REMOVE DIR " + path);
						
								// Directory.Delete without the recursive flag fails on a folder
								// that is not empty, and that failure becomes a 550 reply.
								if ( Directory.Exists(path) ) Directory.Delete(path);
								else throw new Exception();

								sendResponse(strm, 250, "Requested action taken");
							} 
							catch (Exception ex) 
							{
                                ex.ToString();
								sendResponse(strm, 550, "Requested action not taken");
							}
						}

						else if ( cmd == "RNFR" )
						{
                                string path = null;
                                try {
                                // Errors while resolving are ignored: path stays null, File.Exists
                                // and Directory.Exists return false for null, and the reply is
                                // 550.
                                if (parameters.StartsWith("/")) path = getPhysicalDirectory(parameters);
                                else path = getPhysicalDirectory(currentDirectory + parameters);
                                } catch (Exception) { }
							
							if ( File.Exists(path) || Directory.Exists(path) )
							{
								sendResponse(strm, 350, "Requested file action pending further information");
							}
							else
							{
								sendResponse(strm, 550, "Requested file action not taken. File not found.");
							}
						}

						else if ( cmd == "RNTO" )
						{
							// RNTO must come right after RNFR; the source is resolved again from
							// lastParameters.
							if ( lastCmd == "RNFR" )
							{
								try {                                    
                                string path = null;
                                if (lastParameters.StartsWith("/")) path = getPhysicalDirectory(lastParameters);
                                else path = getPhysicalDirectory(currentDirectory + lastParameters);

                                FileInfo fi = new FileInfo(path);

                                string dest = null;
                                // The target is built like a STOR path: the parent must exist and
                                // the new name only has to pass the syntax check.
                                if (parameters.StartsWith("/")) dest = getPhysicalDirectory("") + validatePathSyntax(parameters.TrimStart(new char[] { '/' }));
                                else dest = getPhysicalDirectory(currentDirectory) + validatePathSyntax(parameters);

                                writeLog("RENAME " + path + " TO " + dest);               
                                // RNFR accepts a folder as well as a file.
                                if (Directory.Exists(path)) Directory.Move(path, dest);
                                else fi.MoveTo(dest);

								sendResponse(strm, 250, "Requested file action okay");
								}
								catch (Exception ex)
								{
                                    ex.ToString();
									sendResponse(strm, 550, "Requested file action not taken");
								}
							}
							else sendResponse(strm, 503, "Bad sequence of commands");
						}

						else if ( cmd == "MDTM" ) 
						{
							try 
							{
                                string filename = null;
                                if (parameters.StartsWith("/")) filename = getPhysicalDirectory(parameters);
                                else filename = getPhysicalDirectory(currentDirectory + parameters);

								DateTime? dt = null;
								string str = null;
				
								// The local offset from UTC; subtracting it turns the local
								// last-write time into UTC for the reply.
								TimeSpan timeShift = System.DateTime.Now - System.DateTime.UtcNow;
								

								if ( File.Exists(filename) ) dt = File.GetLastWriteTime(filename) - timeShift;
								else if ( Directory.Exists(filename) ) dt = Directory.GetLastWriteTime(filename) - timeShift;
				
								// The root is refused. The reply is 14 digits: a four-digit year,
								// then two digits each for month, day, 24-hour hour, minute and
								// second.
								if ( dt.HasValue && filename != "/" )
								{
									str = dt.Value.Year.ToString("0000") +
										dt.Value.Month.ToString("00") +
										dt.Value.Day.ToString("00") +
										dt.Value.Hour.ToString("00") +
										dt.Value.Minute.ToString("00") +
										dt.Value.Second.ToString("00");
							
									sendResponse(strm, 213, str);				
								}
								else throw new Exception();
							} 
							catch (Exception ex) 
							{
                                ex.ToString();
								sendResponse(strm, 550, "Unable to get file modification date.");
							}
						}

						else if (cmd == "PWD") 
						{
							// Slashes are trimmed and one leading slash is added, so "/docs/" is
							// shown as "/docs" and the root as "/".
							sendResponse(strm, 257, "\"/" + currentDirectory.Trim(new char[]{'/'}) + "\" is current directory.");
						}

						else if ( cmd == "MKD" ) 
						{
							try 
							{
                                string dirname = null;
                                if (parameters.StartsWith("/")) dirname = getPhysicalDirectory("") + validatePathSyntax(parameters.TrimStart(new char[] { '/' }));
                                else dirname = getPhysicalDirectory(currentDirectory) + validatePathSyntax(parameters);
                                
                                // validatePathSyntax accepts names like "a/b", and CreateDirectory
                                // makes any missing folders in between.
                                Directory.CreateDirectory(dirname);

								writeLog("MAKE DIRECTORY " + dirname );

								sendResponse(strm, 257, "\"" + dirname + "\" created");
							}
							catch (Exception ex)
							{
                                ex.ToString();
								sendResponse(strm, 550, "Access is denied");
							}
						}

						else if ( cmd == "FEAT" )
						{
							// The embedded CR LF pairs put each feature on its own line starting
							// with a space, between the "211-" opening line and the closing "211
							// END".
							sendResponse(strm, -211, "Extended features supported:\r\n UTF8\r\n SIZE\r\n MDTM\r\n REST STREAM");
							sendResponse(strm, 211, "END");
						}

						else if ( cmd == "SYST" )
						{
							sendResponse(strm, 215, "Windows_NT");
						}

						else sendResponse(strm, 202, "Command not implemented: " + cmd);
					}
					else sendResponse(strm, 503, "Bad sequence of commands.");

					lastCmd = cmd;
					lastParameters = parameters;
				}
            }
			catch (Exception ex)
			{
                ex.ToString();                
				writeLog("Control connection closed by client");
			}

			if (strm!=null) strm.Close();
			if (dataConnection!=null) dataConnection.Close();
		}

		/// <summary>
		/// Converts <c>DateTime</c> to FTP date string (MM-dd-yy hh:mmtt).
		/// </summary>
		/// <param name="dt">Time to convert.</param>
		/// <returns>Converted string representation of <c>DateTime</c></returns>
		public static string getDate(DateTime dt)
		{
			//03-08-04  05:09PM
			return dt.ToString("MM-dd-yy hh:mmtt", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Tries to parse the <c>int</c> value. If an <c>Exception</c> is thrown, returns <c>false</c> otherwise <c>true</c>.
		/// </summary>
		/// <param name="value">The <c>int</c> value to be parsed.</param>
		/// <param name="v">The parsed <c>int</c> value.</param>
		/// <returns><c>true</c> if parse was successful</returns>
		private static bool TryParseInt(string value, out int v)
		{
			try
			{
				// int.Parse accepts a sign, so "-1" parses here; the range is checked later by
				// isByteArray.
				v = int.Parse(value);
				return true;
			}
			catch (Exception)
			{
				v = 0;
				return false;
			}
		}

		/// <summary>
		/// Tries to parse an array of <c>string</c> values.
		/// If an <c>Exception</c> is thrown at any point, returns <c>false</c>, regardless of number of successful parses.
		/// </summary>
		/// <param name="values">Array of <c>string</c> containing values to parse.</param>
		/// <param name="ints">Value of array of parsed <c>int</c>.</param>
		/// <returns><c>true</c> if ALL parsess were successful.</returns>
		private static bool TryParseArray(string[] values, out int[] ints)
		{
			// On failure the method returns at the first bad value, leaving later entries as zero;
			// callers use ints only when it returns true.
			ints = new int[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				// Each value is trimmed first, so spaces after commas, as in "1, 2", still parse.
				if (!TryParseInt(values[i].Trim(), out ints[i]))
					return false;
			}
			return true;
		}
	}
}

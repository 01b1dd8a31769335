using System;
using System.IO;

namespace httpserv.Responses
{
	public class FileResponse : Response
		{
			/// <summary>
			/// File path as given in HTTP Request (i.e. not translated in windows path)
			/// </summary>
			private string sFilePath;
			/// <summary>
			/// Last time the file was modified as provided by the client :
			/// "Sat, 05 Feb 2011 19:38:23 GMT"
			/// Used for cache purposes when not empty
			/// </summary>
			private string sdateModified;
			public string sDateModified
			{
				get { return sdateModified; }
				set { sdateModified = value; }
			}

			/// <summary>
			/// switch bits value of the bytes that are sent in response.
			/// </summary>
			private bool reverse;

			public FileResponse(HttpRequest request, string sFilePath)
				: base(request)
			{
				this.sFilePath = sFilePath;
			}

			public FileResponse(HttpRequest request, string sFilePath, bool reverse)
				: base(request)
			{
				this.sFilePath = sFilePath;
				this.reverse = reverse;
			}

			public override bool Send()
			{
				Response r = null;
				string msg = null;
				try
				{
					FileInfo f = new FileInfo(sFilePath.TrimEnd('\\'));
					if (!f.Exists)
					{
						r = new ErrorResponse(request, ResponseType.NOT_FOUND);
						r.Send();
						return false;
					}

					FileStream input = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
					int r2;
					byte[] buffer = new byte[4096];
					long length = input.Length;
					try
					{

						if (Utils.TimeStamp.Get(f.LastWriteTime) == sdateModified)
						{
							rt = ResponseType.NOT_MODIFIED;
							expires = DateTime.Now.AddDays(1);
							maxage = 24 * 60 * 60;
							return SendResponseHeaders();
						}

						if (sMime == null)
							sMime = Utils.FileTypes.GetMimeType(f.Extension);
						lastmodified = f.LastWriteTime;
						if (allowCache)
						{
							expires = DateTime.Now.AddDays(1);
							maxage = 24 * 60 * 60;
						}
						else
						{
							expires = new DateTime(2000, 1, 1);
						}
						datalength = length;

						SendResponseHeaders();
						while (input.Position != length)
						{
							r2 = input.Read(buffer, 0, buffer.Length);
							if (reverse)
							{
								for (int i = 0; i < r2; i++)
									buffer[i] = (byte)~buffer[i];
							}
							ns.Write(buffer, 0, r2);
						}
					}
					catch (Exception e)
					{
						// The response is cut short or missing: report it and drop the connection.
						Console.WriteLine(e.ToString());
						mustCloseConnection = true;
						return false;
					}
					finally
					{
						input.Close();
					}
				}
				catch (UnauthorizedAccessException)
				{
					msg = "Access denied";
				}
				catch (NotSupportedException)
				{
					msg = "Unsupported";
				}
				catch (IOException eio)
				{
					msg = "IO Error : " + eio.ToString();
				}
				catch (Exception e2)
				{
					msg = e2.ToString();
				}
				if (msg != null)
				{
					r = new ErrorResponse(request, Responses.Response.ResponseType.INTERNAL_SERVER_ERROR);
					(r as Responses.ErrorResponse).message = msg;
					r.Send();
					return false;
				}
				return true;

			}
		}
	}

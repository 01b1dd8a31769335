/*
 * Parses a multipart/form-data request body directly from the network stream and hands each part's
 * bytes to Part objects, which keep values in memory or write files into the given folder.
 * ReadMultipartBody reads header lines one byte at a time through ReadByte, then reads part data
 * in blocks through Read while looking for the CRLF-dashes-boundary delimiter. Bytes read past a
 * delimiter are pushed back with Rewind into a one-block cache, which ReadByte and Read drain
 * before they touch the network again. The index counter tracks body bytes consumed, so reading
 * stops at len.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace httpserv
{
	/// <summary>
	/// Used to parse received HTTP POST request when encoded as multipart/form-data and store it.
	/// </summary>
	public class MultipartFormData
	{
		private const int receiveBuffersSize = 65536;

		private HttpRequest request;
		private string folder;

		/// <summary>
		/// contains all parts received
		/// </summary>
		private List<Part> parts = new List<Part>();

		/// <summary>
		/// internal buffer that is used when one byte needs to be read for example
		/// instead of doing individual network queries, 
		/// we do a bigger network query and the rest is queried here and returned everytime
		/// byte by byte when needed.
		/// </summary>
		private byte[] cache = new byte[receiveBuffersSize + 1];
		/// <summary>
		/// Index of the last valid byte in cache, or -1 when the cache is empty and reads go to the
		/// network; currentPos is the next cache byte to hand out.
		/// </summary>
		private int msPosWriten = -1;
		private int currentPos = -1;

		/// <summary>
		/// counts number of bytes proceesed so far
		/// </summary>
		private int index;

		public MultipartFormData(HttpRequest request, string folder)
		{
			this.request = request;
			this.folder = folder;
		}

		
		
		/// <summary>
		/// Returns the next body byte from the cache while it holds bytes, else from the network;
		/// once the byte at msPosWriten is handed out, the cache is marked empty.
		/// </summary>
		public byte ReadByte(NetworkStream ns)
		{
			byte service = 0;
			if (msPosWriten == -1)
			{
				int b = ns.ReadByte();
				// A closed stream gives -1, which is no byte of the body.
				if (b == -1)
					throw new Exception("End of stream reached");
				service = (byte)b;
			}
			else
			{
				service = cache[currentPos++];
				if (currentPos - 1 == msPosWriten)
				{
					msPosWriten = -1;
				}
			}

			index++;
			return service;
		}
		/// <summary>
		/// Keeps reading until exactly size bytes fill b from offset; a read that returns zero
		/// means the peer closed early, and it throws.
		/// </summary>
		public static void readBytesBlocking(NetworkStream ns, byte[] b, int offset, int size)
		{
			int total = 0;
			while (total != size)
			{
				IAsyncResult ar = ns.BeginRead(b, offset + total, size - total, null, null);
				ar.AsyncWaitHandle.WaitOne();
				int nb = ns.EndRead(ar);
				total += nb;
				if (nb == 0)
				{
					throw new Exception("size exception");
				}
			}
		}

		/// <summary>
		/// Fills b from position 0, taking cached bytes first and the rest from the network.
		/// Example: the cache holds positions 0..9 (msPosWriten 9), currentPos is 4 and count is
		/// 20, so ignoreC is 6 cached bytes, nonCachedC is 14 network bytes, and the cache becomes
		/// empty.
		/// </summary>
		public void Read(NetworkStream ns, byte[] b, int count)
		{
			if (msPosWriten == -1)
			{
				readBytesBlocking(ns, b, 0, count);
			}
			else
			{
				int ignoreC = count;
				int nonCachedC = 0;
				if (currentPos + count >= msPosWriten)
				{
					ignoreC = msPosWriten - currentPos + 1;
					nonCachedC = count - ignoreC;
					msPosWriten = -1;
				}
				for (int i = 0; i < ignoreC; i++)
				{
					b[i] = cache[currentPos++];
				}
				if (nonCachedC > 0)
					readBytesBlocking(ns, b, ignoreC, nonCachedC);
			}
			index += count;
		}

		/// <summary>
		/// Pushes count bytes back so the next reads return them again; it may only be called while
		/// the cache is empty. index is lowered so those bytes are counted once more when re-read.
		/// With count 0, msPosWriten ends as -1 and the cache stays empty.
		/// </summary>
		public void Rewind(byte[] buffer, int offset, int count)
		{
			if (msPosWriten != -1)
				throw new Exception();
			currentPos = 0;
			while (currentPos < count)
			{
				cache[currentPos] = buffer[offset + currentPos];
				currentPos++;
			}
			msPosWriten = currentPos = currentPos -1 ;
			currentPos = 0;
			index -= count;
		}

		/// <summary>
		/// Returns false when the type is not multipart/form-data with a boundary parameter, throws
		/// when the body ends without the closing boundary, and returns true once all parts are
		/// stored.
		/// </summary>
		public bool ReadMultipartBody(string type, int len, NetworkStream ns)
		{
			bool end = false;
			string[] parsed = type.Split(';');
			if (parsed.Length == 2 && parsed[0].ToLower().Trim() == "multipart/form-data")
			{
				string[] parts2 = parsed[1].Split('=');

				if (parts2.Length == 2 && parts2[0].ToLower().Trim() == "boundary")
				{
					string boundary = parts2[1];
					// Part data ends at CRLF, two dashes and the boundary, so the CRLF before a
					// delimiter is never stored as data.
					byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary);

					// one part
					Part part = null;
					MemoryStream ms = new MemoryStream(512);

					while (index < len)
					{
						ms.SetLength(0);
						bool lastWasR = false;
						bool notfinished = true;
						// Collects one line up to and including its CRLF; the trailing two bytes
						// are cut off when the line is decoded.
						while (index < len && notfinished)
						{
							byte receivedByte = ReadByte(ns);
							if (receivedByte == 13)
								lastWasR = true;
							else if (receivedByte == 10)
							{
								if (lastWasR)
								{
									notfinished = false;
								}
							}
							ms.WriteByte(receivedByte);
						}

						// end was set by the closing boundary on the previous pass, so the line
						// just read comes after it and is dropped.
						if (end)
							break;

						byte[] buffer = ms.GetBuffer();
						string line = Encoding.UTF8.GetString(buffer, 0, (int)ms.Length - 2);
						// An empty line normally ends a part's headers and starts its data. After
						// a part's data, the rewound CRLF before the next delimiter also reads as
						// an empty line; part.closed routes it here, where it matches nothing and
						// is skipped.
						if (line != "" || (line == "" && part.closed))
						{
							Console.WriteLine(line);
							if (line == "--" + boundary)
							{
								part = new Part(folder);
							}
							else if (line == "--" + boundary + "--")
							{
								Console.WriteLine("End of multipart");
								end = true;
							}
							else
							{
								// part title
								string[] header = new string[2];
								int pos = line.IndexOf(':');
								if (pos != -1)
								{
									header[0] = line.Substring(0, pos);
									header[1] = line.Substring(pos + 1, line.Length - pos - 1);

									if (header[0].ToLower() == "content-disposition")
									{
										// Splits the header value on semicolons outside double
										// quotes, so a quoted filename that holds ';' stays whole;
										// this first pass only counts the pieces to size the
										// array.
										int nb = 0;
										string str = header[1];
										bool isInStr = false;
										for (int i = 0; i < str.Length; i++)
										{
											if (str[i] == '"')
												isInStr = !isInStr;
											else if (!isInStr && str[i] == ';')
												nb++;
										}
										string[] parts = new string[nb + 1];
										nb = 0;
										int start = 0;
										for (int i = 0; i < str.Length; i++)
										{
											if (str[i] == '"')
												isInStr = !isInStr;
											if ((!isInStr && str[i] == ';') || i == str.Length - 1)
											{
												// The last character ends the last parameter and belongs to it.
												parts[nb] = str.Substring(start, i - start + ((!isInStr && str[i] == ';') ? 0 : 1));
												nb++;
												start = i + 1;
											}
										}

										if (parts[0].Trim() == "form-data")
										{
											for (int i = 1; i < parts.Length; i++)
											{
												// A value that itself contains '=' splits into more
												// than two pieces and is ignored.
												string[] var = parts[i].Split('=');
												if (var.Length == 2 && var[0].Trim() == "name")
												{
													part.name = var[1].Trim('"');
												}
												else if (var.Length == 2 && var[0].Trim() == "filename")
												{
													string filename = var[1].Trim('"');
													part.originalFileName = Uri.UnescapeDataString(filename);
													if (part.originalFileName != "")
													{
														// Setting IsFile creates the target file from
														// originalFileName, which is set just above.
														part.IsFile = true;
													}
												}

											}
										}
									}
									else if (header[0].ToLower() == "content-type")
									{
										// not implemented
									}
								}

							}
						}
						else
						{

							// Reads data in blocks of at most 65536 bytes, never past len, until
							// the whole delimiter has matched.
							int matching = 0;
							while (index < len && matching < boundaryBytes.Length)
							{
								byte[] buffer2 = new byte[receiveBuffersSize];
								matching = 0;
								int olds = buffer2.Length;
								if (olds + index > len)
								{
									olds = len - index;
								}
								Read(ns, buffer2, olds);

								int p = 0;
								while (p < olds)
								{
									byte b = buffer2[p++];
									// A mismatch restarts matching, and the same byte is then
									// tried as the delimiter's first byte.
									if (b != boundaryBytes[matching])
									{
										matching = 0;
									}
									if (b == boundaryBytes[matching])
									{
										matching++;
										if (matching == boundaryBytes.Length)
											break;
									}
								}

								// Example: the last 3 bytes of a 65536-byte block match the
								// delimiter's first 3, so 65533 bytes are stored and the 3 are
								// rewound, letting the next block complete or reject the match.
								var wasWrittenUntilNow = p - matching; // we don't write the potential boundary in case it is the separator
								// At the end of the body a partial boundary is data, as no more bytes can complete it.
								if (index >= len && matching < boundaryBytes.Length)
									wasWrittenUntilNow = p;

								part.addData(buffer2, 0, wasWrittenUntilNow);

								// Everything after the stored bytes, whether the delimiter and
								// what follows or a partial match, goes back into the cache for
								// the next read.
								if (olds != wasWrittenUntilNow)
								{
									Rewind(buffer2, wasWrittenUntilNow, olds - wasWrittenUntilNow);
								}
							}
							part.close();

							parts.Add(part);
						}
					}
					ms.Close();
					ms = null;
				}
				else
					return false;
			}
			else
				return false;

			if (!end)
				throw new Exception("Malformed multipart request");
			// Files move from their temporary names to their final names only after the whole body
			// has parsed.
			foreach (Part p in parts)
			{
				if (p.IsFile)
				{
					p.rename();
				}
			}

			return end;
		}
	}
}

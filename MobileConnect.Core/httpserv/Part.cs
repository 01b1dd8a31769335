using System;
using System.IO;
using System.Text;

namespace httpserv
{
	/// <summary>
	/// Represents a part (file or variable) in a multi-part request
	/// </summary>
	public class Part
	{
		/// <summary>
		/// limit used before files are written on the disk
		/// </summary>
		private static readonly int MAX_MEMORY_LENGTH = 16 * 1024;

		/// <summary>
		/// Web form variable name
		/// </summary>
		public string name;

		/// <summary>
		/// if it is a file, this contains the full path (local on server) to file, 
		/// if not, this contains the variable value
		/// </summary>
		public string value;

		/// <summary>
		/// Wether or not the part is a file
		/// </summary>
		private bool isFile;
		public bool IsFile
		{
			get { return isFile; }
			set
			{
				if (isFile != value)
				{
					if (value)
						createFile();
				}
				isFile = value;
			}
		}

		/// <summary>
		/// Contains the original file name provided in the HTTP Form
		/// </summary>
		public string originalFileName;

		/// <summary>
		/// Directory where it should be stored
		/// </summary>
		public string folder;

		/// <summary>
		/// Stream used to receive the part, first into memory then into file once the file limit is reached
		/// </summary>
		private MemoryStream ms;

		/// <summary>
		/// When a file is sent, data goes first into memory before being written on disk when MAX_MEMORY_LENGTH is reached
		/// </summary>
		private FileStream fs;

		/// <summary>
		/// True when all data has been received and stored somewhere
		/// </summary>
		public bool closed;

		/// <summary>
		/// name of the temp file while data is transfered
		/// </summary>
		private string tmpName;
		/// <summary>
		/// final name of the part
		/// </summary>
		private string finalName;

		/// <param name="folder">The folder where files must be stored</param>
		public Part(string folder)
		{
			this.IsFile = false;
			ms = new MemoryStream(MAX_MEMORY_LENGTH);
			this.folder = folder.Replace('/', '\\').TrimEnd('\\');
			
		}

		/// <summary>
		/// Add bytes received
		/// </summary>
		public void addData(byte[] buffer, int start, int length)
		{
			if (!IsFile)
			{
				ms.Write(buffer, start, length);
			}
			else
			{
				fs.Write(buffer, start, length);
			}
			if (!IsFile && ms.Length > MAX_MEMORY_LENGTH)
			{
				isFile = true;

				createFile();

				byte[] data = ms.ToArray();
				fs.Write(data, 0, data.Length);
				ms.SetLength(0);
				ms = null;
			}
		}

		/// <summary>
		/// Called when all data has been received
		/// </summary>
		public void close()
		{
			if (IsFile)
			{
				fs.Close();
			}
			else
			{
				byte[] data = ms.ToArray();
				value = Encoding.UTF8.GetString(data, 0, data.Length);
			}
			ms = null;
			closed = true;
		}

		/// <summary>
		/// Called once there are too much bytes for memory.
		/// Will create a smart new file name if there is already an existing file
		/// and will save data into the file and start saving directly there from then.
		/// </summary>
		private void createFile()
		{
			string filename = folder + "\\";
			DirectoryInfo dirInfo = new DirectoryInfo(filename);
			if (!dirInfo.Exists)
				dirInfo.Create();
			string onlyName = originalFileName.Replace('\\', '/');
			if (onlyName.LastIndexOf('/') != -1)
				onlyName = onlyName.Substring(onlyName.LastIndexOf('/') + 1);
			onlyName = Path.GetFileName(onlyName);

			string baseFullPath = Path.GetFullPath(filename);
			if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseFullPath += Path.DirectorySeparatorChar;
			if (onlyName == "" || !Path.GetFullPath(filename + onlyName).StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase)
				|| Path.GetFullPath(filename + onlyName).Length <= baseFullPath.Length)
				throw new IOException("Invalid file name : " + originalFileName);

			value = filename + onlyName;
			int nb = 1;
			while (File.Exists(value))
			{
				nb++;
				string extension = "";
				string onlyNameWOexotension = onlyName;
				int pos = onlyName.LastIndexOf('.');
				if (pos != -1)
				{
					onlyNameWOexotension = onlyName.Substring(0, pos);
					extension = onlyName.Substring(pos);
				}
				value = filename + onlyNameWOexotension + " (" + nb + ")" + extension;
			}
			
			finalName = value;
			tmpName = value + ".uploadtmp";

			fs = File.Create(tmpName);
		}

		public void rename()
		{
			FileInfo f = new FileInfo(tmpName);
			f.MoveTo(finalName);
		}
	}
}

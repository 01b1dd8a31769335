using System;

namespace ftpserv
{
	/// <summary>
	/// Defines an interface for transport of data to/from client.
	/// </summary>
	interface IDataConnection : IDisposable		
	{
		/// <summary>
		/// Reads the data on the underlying stream.
		/// </summary>
		/// <param name="data">Array to copy the data to.</param>
		/// <returns>Number of bytes read.</returns>
		int Read(Byte[] data); 

		/// <summary>
		/// Reads the data on the underlying stream.
		/// </summary>
		/// <param name="data">Array to copy the data to.</param>
		/// <param name="index">The byte index in the <paramref name="data"/> array to begin storing data.</param>
		/// <param name="length">The length of the data in <paramref name="data"/>.</param>
		/// <returns>Number of bytes read.</returns>
		int Read(Byte[] data, int index, int length);

		/// <summary>
		/// Block until we open a data connection, returning true on success.
		/// </summary>
		bool WaitForConnection(int timeout);
		
		/// <summary>
		/// Sends a number of bytes to the connected client.
		/// </summary>
		/// <param name="data">Array containing bytes to send.</param>
		void Write(Byte[] data);

		/// <summary>
		/// Sends a number of bytes to the connected client.
		/// </summary>
		/// <param name="data">Array containing bytes to send.</param>
		/// <param name="index">The position in <paramref name="data"/> array of first byte.</param>
		/// <param name="length">The length of data in <paramref name="data"/> to write.</param>
		void Write(Byte[] data, int index, int length);

		/// <summary>
		/// Closes the current <c>DataConnection</c>.
		/// </summary>
		void Close();
	}
}

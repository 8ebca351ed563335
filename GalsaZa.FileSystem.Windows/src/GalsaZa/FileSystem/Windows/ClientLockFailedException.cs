using System;
using System.IO;

namespace GalsaZa.FileSystem.Windows
{
	/// <summary>
	/// Thrown if the path is already locked by a different operation.
	/// </summary>
	public class ClientLockFailedException : IOException
    {
        /// <summary>
        /// Path that is already locked by a different operation. 
        /// </summary>
        public string Path { get; private set; }

		/// <summary>
		/// Constructs a ClientLockFailedException object with the specified message and path.
		/// </summary>
		/// <param name="message">User message.</param>
		/// <param name="userFileSystemPath">Full path to the folder or file file the operation lock failed for.</param>
		public ClientLockFailedException(string message, string userFileSystemPath) : base(message)
        {
            // Only this constructor sets Path. The other two leave it null.
            Path = userFileSystemPath;
        }

		/// <summary>
		/// Constructs a ClientLockFailedException object with the specified message and inner exception.
		/// </summary>
		/// <param name="message">User message.</param>
		/// <param name="innerException">Inner exception.</param>
        public ClientLockFailedException(string message, Exception innerException) : base(message, innerException)
        { 
        }

		/// <summary>
		/// Constructs a ClientLockFailedException object with the specified message and hresult.
		/// </summary>
		/// <param name="message">User message.</param>
		/// <param name="hresult">HRESULT code.</param>
        public ClientLockFailedException(string message, int hresult) : base(message, hresult)
        { 
        }

    }
}

using System;
using System.Reflection;

namespace Rebex.Net.Protocols.Ssh
{
	/// <summary>
	/// Contains information about an error that occurred during SSH communication.
	/// </summary>
	[Obfuscation(Exclude = true)]
	internal class SshException : Exception
	{
		// internals
		private readonly bool isPublic;
		private readonly bool isSafe;
		private readonly wstin.uvwot reason;

		/// <summary>
		/// Gets a value indicating whether the error has been reported to the other side of the connection.
		/// </summary>
		public bool IsPublic
		{
			get { return isPublic; }
		}

		/// <summary>
		/// Gets a value indicating whether the error marks a failure in the internal logic of the library.
		/// </summary>
		public bool IsSafe
		{
			get { return isSafe; }
		}

		/// <summary>
		/// Gets a <see cref="SshException"/> reason.
		/// </summary>
		public wstin.uvwot Reason
		{
			get { return reason; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SshException"/> class
		/// from the specified exception.
		/// </summary>
		/// <param name="innerException">Inner exception.</param>
		public SshException(SshException innerException)
			: this(innerException.isPublic, innerException.reason, innerException.Message, innerException)
		{
			// isSafe is copied separately because the delegated constructor does not set it, so a
			// wrapped exception keeps both flags.
			this.isSafe = innerException.IsSafe;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SshException"/> class
		/// with a specified error message.
		/// </summary>
		/// <param name="isPublic">Indicates whether the error has been reported to the other side of the connection.</param>
		/// <param name="reason">Reason why the exception was thrown.</param>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		public SshException(bool isPublic, wstin.uvwot reason, string message)
			: this(isPublic, reason, message, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SshException"/> class
		/// with a specified error message.
		/// </summary>
		/// <param name="isPublic">Indicates whether the error has been reported to the other side of the connection.</param>
		/// <param name="isSafe">Indicates whether the error marks a failure in the internal logic of the library.</param>
		/// <param name="reason">Reason why the exception was thrown.</param>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		public SshException(bool isPublic, bool isSafe, wstin.uvwot reason, string message)
			: this(isPublic, reason, message, null)
		{
			// This overload sets isSafe after the chained constructor runs. The other overloads
			// leave it false.
			this.isSafe = isSafe;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SshException"/> class
		/// with a specified error message and a reference to the inner
		/// <see cref="System.Exception"/> that is the cause of this exception.
		/// </summary>
		/// <param name="isPublic">Indicates whether the error has been reported to the other side of the connection.</param>
		/// <param name="reason">Reason why the exception was thrown.</param>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public SshException(bool isPublic, wstin.uvwot reason, string message, Exception innerException)
			: base(message, innerException)
		{
			this.isPublic = isPublic;
			this.reason = reason;
		}
	}
}

/*
 * Represents a failure inside an FTP session as an exception that carries an error reason, whether
 * the session can go on afterwards, and a Handled flag that stays settable after construction.
 * Both public constructors route through the private one: a message-only call gets the
 * InternalError reason and no inner exception, while a reason-plus-inner call takes its text from
 * GetMessage.
 */
using System;
using System.Reflection;
using wstin;
#pragma warning disable 1591

namespace Rebex.Net.Servers.Ftp
{
	[Obfuscation(Exclude = true)]
	internal class FtpSessionException : Exception
	{
		private readonly FtpSessionErrorReason status;
		private readonly bool sessionUsable;
		private bool handled;
		public FtpSessionErrorReason Status
		{
			get
			{
				return status;
			}
		}

		public bool IsSessionUsable
		{
			get
			{
				return sessionUsable;
			}
		}
		
		public bool Handled
		{
			get
			{
				return handled;
			}
			set
			{
				handled = value;
			}
		}
		
		public FtpSessionException(string message, bool sessionUsable = false)
			: this(FtpSessionErrorReason.InternalError, message, null, sessionUsable)
		{
		}

		public FtpSessionException(FtpSessionErrorReason status, Exception inner, bool sessionUsable = false)
			: this(status, GetMessage(status), inner, sessionUsable)
		{
		}

		private FtpSessionException(FtpSessionErrorReason status, string message, Exception inner, bool sessionUsable = false)
			: base(message, inner)
		{
			this.status = status;
			this.sessionUsable = sessionUsable;
		}

		public static string GetMessage(FtpSessionErrorReason status)
		{
			switch (status)
			{
				case FtpSessionErrorReason.InternalError:
					return "Internal server error.";
				case FtpSessionErrorReason.ResponseNotSent:
					return "Failed to send FTP response.";
				default:
					// Example: a reason whose value is 5 and has no case here yields "Unknown
					// reason 0x0005.".
					return StringUtil.Format("Unknown reason 0x{0:X4}.", (int)status);
			}
		}
	}
}

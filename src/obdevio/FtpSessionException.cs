/*
 * Carries an mzmtr status, a flag saying whether the session can still be used, and a settable
 * Handled flag. The constructors all pass through the last one, and those without a status use
 * mzmtr.sibwl. Those without a message take it from GetMessage.
 */
using System;

namespace obdevio {
internal class FtpSessionException : Exception {
	private mzmtr status;

	private bool sessionUsable;

	private bool handled;

	public mzmtr Status {
		get {
			return status;
		}
		private set {
			status = value;
		}
	}

	public bool IsSessionUsable {
		get {
			return sessionUsable;
		}
		private set {
			sessionUsable = value;
		}
	}

	public bool Handled {
		get {
			return handled;
		}
		set {
			handled = value;
		}
	}

	/// <summary>
	/// Wraps an existing FtpSessionException as the inner exception, keeping its status, message,
	/// usability flag and Handled value.
	/// </summary>
	public FtpSessionException(FtpSessionException inner)
		: this(inner.Status, inner.Message, inner, inner.IsSessionUsable) {
		Handled = inner.Handled;
	}

	public FtpSessionException(string message, bool sessionUsable = false)
		: this(mzmtr.sibwl, message, null, sessionUsable) {
	}

	public FtpSessionException(string message, Exception inner, bool sessionUsable = false)
		: this(mzmtr.sibwl, message, inner, sessionUsable) {
	}

	public FtpSessionException(mzmtr status, bool sessionUsable = false)
		: this(status, FtpSessionErrorReasonExtensions.GetMessage(status), null, sessionUsable) {
	}

	public FtpSessionException(mzmtr status, string message, bool sessionUsable = false)
		: this(status, message, null, sessionUsable) {
	}

	public FtpSessionException(mzmtr status, Exception inner, bool sessionUsable = false)
		: this(status, FtpSessionErrorReasonExtensions.GetMessage(status), inner, sessionUsable) {
	}

	public FtpSessionException(mzmtr status, string message, Exception inner, bool sessionUsable = false)
		: base(message, inner) {
		Status = status;
		IsSessionUsable = sessionUsable;
	}
}
}

/*
 * Exposes the Type of an empty private nested class named FtpSession.
 */
using System;

namespace obdevio {
internal static class KnownTypeFilter {
	[System.Reflection.Obfuscation(Exclude = true)]
	private class FtpSession {
	}

	public static readonly Type SessionType = typeof(FtpSession);
}
}

using System;

namespace Rebex.Net
{
	/// <summary>
	/// TLS protocol versions a socket may negotiate. Later versions have higher values, so a set can
	/// be compared with a single version (<c>Version &gt;= TlsVersion.TLS13</c> holds when TLS 1.3 is
	/// enabled).
	/// </summary>
	[Flags]
	public enum TlsVersion
	{
		/// <summary>No version; the operating system's defaults apply.</summary>
		None = 0,
		/// <summary>TLS 1.2.</summary>
		TLS12 = 0x1,
		/// <summary>TLS 1.3.</summary>
		TLS13 = 0x2,
	}
}

using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Authentication methods a server offers to a user.
	/// </summary>
	[Flags]
	public enum AuthenticationMethods
	{
		/// <summary>
		/// No method.
		/// </summary>
		None = 0,

		/// <summary>
		/// Password authentication.
		/// </summary>
		Password = 1,
	}
}

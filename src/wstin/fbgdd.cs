namespace wstin
{
	/// <summary>
	/// How the data connection is made.
	/// </summary>
	internal enum fbgdd
	{
		/// <summary>
		/// Passive: the client connects.
		/// </summary>
		buzvg = 0,

		/// <summary>
		/// Active: the server connects.
		/// </summary>
		lhzrk = 1,
	}
}

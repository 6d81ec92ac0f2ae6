namespace wstin
{
	/// <summary>
	/// How the data connection is made.
	/// </summary>
	internal enum DataConnectionMode
	{
		/// <summary>
		/// Passive: the client connects.
		/// </summary>
		Passive = 0,

		/// <summary>
		/// Active: the server connects.
		/// </summary>
		Active = 1,
	}
}

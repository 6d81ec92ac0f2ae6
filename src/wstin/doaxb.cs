namespace wstin
{
	/// <summary>
	/// Login step.
	/// </summary>
	internal enum doaxb
	{
		/// <summary>
		/// Not started.
		/// </summary>
		znstk = 0,

		/// <summary>
		/// Password expected.
		/// </summary>
		wouoq = 1,

		/// <summary>
		/// Second-factor code expected.
		/// </summary>
		dizph = 2,

		/// <summary>
		/// Logged in.
		/// </summary>
		kxskc = 3,
	}
}

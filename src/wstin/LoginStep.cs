namespace wstin
{
	/// <summary>
	/// Login step.
	/// </summary>
	internal enum LoginStep
	{
		/// <summary>
		/// Not started.
		/// </summary>
		NotStarted = 0,

		/// <summary>
		/// Password expected.
		/// </summary>
		PasswordExpected = 1,

		/// <summary>
		/// Second-factor code expected.
		/// </summary>
		CodeExpected = 2,

		/// <summary>
		/// Logged in.
		/// </summary>
		LoggedIn = 3,
	}
}

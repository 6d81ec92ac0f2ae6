namespace wstin
{
	/// <summary>
	/// A decompiled async state machine, driven by <see cref="jbwfi"/>.
	/// </summary>
	internal interface iddvb
	{
		/// <summary>
		/// Runs the machine up to its next await or to its end (MoveNext).
		/// </summary>
		void zmets();

		/// <summary>
		/// Hands the boxed machine to its builder (SetStateMachine).
		/// </summary>
		void yftsd(iddvb stateMachine);
	}
}

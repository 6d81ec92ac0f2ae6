namespace Rebex.Net
{
	/// <summary>
	/// SSH authentication method. FTP only receives it as an out value it does not read.
	/// </summary>
	public enum SshAuthenticationMethod
	{
		/// <summary>
		/// No method.
		/// </summary>
		None = 0,
	}
}

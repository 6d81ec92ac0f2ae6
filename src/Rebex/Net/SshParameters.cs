namespace Rebex.Net
{
	/// <summary>
	/// SSH parameters. The FTP server keeps them in its settings but has no SSH option to set.
	/// </summary>
	public class SshParameters
	{
		/// <summary>
		/// Creates a copy of this instance.
		/// </summary>
		/// <returns>A new instance with the same values.</returns>
		public SshParameters Clone()
		{
			return (SshParameters)this.MemberwiseClone();
		}
	}
}

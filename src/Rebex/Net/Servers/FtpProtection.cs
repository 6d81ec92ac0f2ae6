namespace Rebex.Net.Servers
{
	/// <summary>
	/// Whether TLS protection of the FTP control or data connection is required, optional or
	/// disabled. Each value also has the names of the PROT levels it matches.
	/// </summary>
	public enum FtpProtection
	{
		Required = 0,
		Confidential = Required,
		Optional = 1,
		May = Optional,
		Safe = Optional,
		Disabled = 2,
		None = Disabled,
		Clear = Disabled,
	}
}

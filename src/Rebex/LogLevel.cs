namespace Rebex
{
	/// <summary>
	/// Log levels, from the most detailed to the most important. A writer logs messages at its
	/// level and above.
	/// </summary>
	public enum LogLevel
	{
		Verbose = 0,
		Debug = 1,
		Info = 2,
		Error = 3,
	}
}

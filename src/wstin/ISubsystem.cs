namespace wstin
{
	/// <summary>
	/// A subsystem running on a channel.
	/// </summary>
	internal interface ISubsystem
	{
	}
}

namespace wstin
{
	/// <summary>
	/// Channel kind: control or data.
	/// </summary>
	internal enum ChannelKind
	{
		Control = 0,
		Data = 1,
	}
}

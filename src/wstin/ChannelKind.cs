namespace wstin
{
	/// <summary>
	/// Channel kind: control or data. Each value has two names.
	/// </summary>
	internal enum ChannelKind
	{
		Control = 0,
		ControlChannel = Control,
		Data = 1,
		DataChannel = Data,
	}
}

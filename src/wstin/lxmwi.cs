namespace wstin
{
	/// <summary>
	/// Channel kind: control or data. Each value has two names.
	/// </summary>
	internal enum lxmwi
	{
		asytk = 0,
		qsoeo = asytk,
		sttcq = 1,
		uzlgw = sttcq,
	}
}

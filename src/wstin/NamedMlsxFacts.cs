using System;

namespace wstin
{
	/// <summary>
	/// MLST/MLSD facts as flags, so that a set of requested facts fits in one value.
	/// </summary>
	[Flags]
	internal enum NamedMlsxFacts
	{
		None = 0,
		Type = 1,
		Modify = 2,
		Create = 4,
		Size = 8,
		EAttributes = 16
	}
}

using Rebex;

namespace wstin
{
	/// <summary>
	/// A log that is both a public log writer and a log bound to one object.
	/// </summary>
	internal interface IObjectLogWriter : ILogWriter, IObjectLog
	{
	}
}

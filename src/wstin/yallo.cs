using System;

namespace wstin
{
	/// <summary>
	/// Failure of a file-system operation. Its message is sent to the client after "550 ", so it
	/// never holds a real (server-side) path.
	/// </summary>
	internal class yallo : Exception
	{
		private readonly ughkm code;

		public yallo(ughkm code, Exception innerException = null)
			: base(GetMessage(code), innerException)
		{
			this.code = code;
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public ughkm rieqm
		{
			get { return this.code; }
		}

		private static string GetMessage(ughkm code)
		{
			switch (code)
			{
				case ughkm.wgucs: return "No such file or directory.";
				case ughkm.cigkp: return "No such directory.";
				case ughkm.vecqb: return "Not a directory.";
				case ughkm.cghsm: return "Invalid path.";
				case ughkm.urmzl: return "Directory is not empty.";
				case ughkm.NotAFile: return "Not a file.";
				case ughkm.AlreadyExists: return "File or directory already exists.";
				case ughkm.AccessDenied: return "Access denied.";
				default: return "File system operation failed.";
			}
		}
	}
}

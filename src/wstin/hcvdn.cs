using System;

namespace wstin
{
	/// <summary>
	/// Version of this build.
	/// </summary>
	internal sealed class hcvdn
	{
		private static readonly hcvdn current = new hcvdn(typeof(hcvdn).Assembly.GetName().Version);

		private readonly int build;

		private hcvdn(Version version)
		{
			this.build = (version == null || version.Build < 0) ? 0 : version.Build;
		}

		/// <summary>
		/// The version of this assembly.
		/// </summary>
		public static hcvdn ocrwf()
		{
			return current;
		}

		/// <summary>
		/// Build number.
		/// </summary>
		public int xouhg
		{
			get
			{
				return this.build;
			}
		}
	}
}

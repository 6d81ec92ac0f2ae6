using System;

namespace wstin
{
	/// <summary>
	/// Version of this build.
	/// </summary>
	internal sealed class BuildVersion
	{
		private static readonly BuildVersion current = new BuildVersion(typeof(BuildVersion).Assembly.GetName().Version);

		private readonly int build;

		private BuildVersion(Version version)
		{
			this.build = (version == null || version.Build < 0) ? 0 : version.Build;
		}

		/// <summary>
		/// The version of this assembly.
		/// </summary>
		public static BuildVersion GetCurrent()
		{
			return current;
		}

		/// <summary>
		/// Build number.
		/// </summary>
		public int BuildNumber
		{
			get
			{
				return this.build;
			}
		}
	}
}

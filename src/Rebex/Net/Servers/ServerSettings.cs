using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Settings common to all servers.
	/// </summary>
	public class ServerSettings
	{
		internal ServerSettings()
		{
			this.MaxIdleDuration = 3600;
		}

		/// <summary>
		/// Gets or sets the time in seconds a session may stay idle before the server closes it;
		/// 0 or a negative value means no limit. The default is 3600 (one hour).
		/// </summary>
		public int MaxIdleDuration { get; set; }

		/// <summary>
		/// Named lookup of settings that have no public property. The base class knows no name.
		/// </summary>
		internal virtual object GetSettingValue(string name)
		{
			throw new ArgumentException("Unknown setting '" + name + "'.", "name");
		}

		internal virtual void SetSettingValue(string name, object value)
		{
			throw new ArgumentException("Unknown setting '" + name + "'.", "name");
		}
	}
}

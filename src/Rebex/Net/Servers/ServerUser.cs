using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// A user known to a server.
	/// </summary>
	public abstract class ServerUser
	{
		/// <summary>
		/// Creates a user with the given name.
		/// </summary>
		protected ServerUser(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("User name must not be empty.", "name");
			}
			this.Name = name;
		}

		/// <summary>
		/// Gets the user name.
		/// </summary>
		public string Name { get; private set; }
	}
}

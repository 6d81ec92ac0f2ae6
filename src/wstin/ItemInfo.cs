using System;
using System.IO;
using Rebex.IO;

namespace wstin
{
	/// <summary>
	/// Information about one file-system item: kind, name, size, times and attributes. Times are
	/// local unless the creator passes UTC ones; readers convert with ToUniversalTime.
	/// </summary>
	internal class ItemInfo
	{
		private readonly ItemType type;
		private readonly string name;
		private readonly long length;
		private readonly DateTime created;
		private readonly DateTime modified;
		private readonly FileAttributes attributes;

		/// <summary>
		/// A null length, time or attribute set gives 0, DateTime.MinValue or none.
		/// </summary>
		public ItemInfo(ItemType type, string name, long? length, DateTime? created, DateTime? modified, FileAttributes? attributes)
		{
			this.type = type;
			this.name = name;
			this.length = length ?? 0L;
			this.created = created ?? DateTime.MinValue;
			this.modified = modified ?? DateTime.MinValue;
			this.attributes = attributes ?? FileAttributes.None;
		}

		/// <summary>
		/// Gets the kind of the item.
		/// </summary>
		public ItemType Type
		{
			get { return this.type; }
		}

		/// <summary>
		/// Gets the name of the item (the last part of its path).
		/// </summary>
		public string Name
		{
			get { return this.name; }
		}

		/// <summary>
		/// Gets the size of a file in bytes (0 for a directory).
		/// </summary>
		public long Length
		{
			get { return this.length; }
		}

		/// <summary>
		/// Gets the creation time.
		/// </summary>
		public DateTime Created
		{
			get { return this.created; }
		}

		/// <summary>
		/// Gets the last modification time.
		/// </summary>
		public DateTime Modified
		{
			get { return this.modified; }
		}

		/// <summary>
		/// Gets the attributes of the item.
		/// </summary>
		public FileAttributes Attributes
		{
			get { return this.attributes; }
		}
	}
}

using System;
using Rebex;

namespace wstin
{
	/// <summary>
	/// The log of one object (a session): forwards to the inner writer with this object's type
	/// and id. Without an inner writer nothing is logged.
	/// </summary>
	internal sealed class ObjectLogWriter : IObjectLogWriter
	{
		/// <summary>
		/// Above every defined level, so nothing counts as enabled.
		/// </summary>
		private const LogLevel Off = (LogLevel)int.MaxValue;

		private readonly Type objectType;

		private readonly int objectId;

		private ILogWriter writer;

		public ObjectLogWriter(Type objectType, int objectId, ILogWriter writer)
		{
			this.objectType = objectType;
			this.objectId = objectId;
			this.writer = writer;
		}

		/// <summary>
		/// The inner writer; null turns logging off.
		/// </summary>
		public ILogWriter InnerWriter
		{
			get
			{
				return this.writer;
			}
			set
			{
				this.writer = value;
			}
		}

		LogLevel ILogWriter.Level
		{
			get
			{
				ILogWriter current = this.writer;
				return (current == null) ? Off : current.Level;
			}
			set
			{
				ILogWriter current = this.writer;
				if (current != null)
				{
					current.Level = value;
				}
			}
		}

		LogLevel IObjectLog.Level
		{
			get
			{
				ILogWriter current = this.writer;
				return (current == null) ? Off : current.Level;
			}
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			ILogWriter current = this.writer;
			if (current != null)
			{
				current.Write(level, objectType, objectId, area, message);
			}
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
		{
			ILogWriter current = this.writer;
			if (current != null)
			{
				current.Write(level, objectType, objectId, area, message, buffer, offset, length);
			}
		}

		public void Write(LogLevel level, string area, string message)
		{
			ILogWriter current = this.writer;
			if (current != null && level >= current.Level)
			{
				current.Write(level, this.objectType, this.objectId, area, message);
			}
		}

		public void Write(LogLevel level, string area, string message, byte[] buffer, int offset, int length)
		{
			ILogWriter current = this.writer;
			if (current != null && level >= current.Level)
			{
				current.Write(level, this.objectType, this.objectId, area, message, buffer, offset, length);
			}
		}
	}
}

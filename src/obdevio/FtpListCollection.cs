using System.Collections.Generic;

namespace obdevio
{
	/// <summary>
	/// Represents a collection of textual messages.
	/// </summary>
	class FtpListCollection : IEnumerable<string>
	{
		/// <summary>
		/// Gets the current size of the list in characters including the terminating CRLF sequences.
		/// </summary>
		public int Size { get; private set; }

		/// <summary>
		/// Gets the number of messages in the list.
		/// </summary>
		public int Count
		{
			get { return lines.Count; }
		}

		/// <summary>
		/// Adds a new message.
		/// </summary>
		/// <param name="s">A message to add. The CRLF terminator will be added automatically.</param>
		public void Add(string s)
		{
			// The line is stored before its length is read, so a null argument is added to the
			// list and then throws at s.Length, leaving Size unchanged.
			lines.Add(s);

			// Size counts characters, not encoded bytes, plus 2 for the CRLF of each line, so
			// adding "abc" raises it by 5.
			Size += s.Length + 2;
		}

		/// <summary>
		/// Adds a new message.
		/// </summary>
		/// <param name="format">A collection of characters to format the message with.</param>
		/// <param name="arg0">The object to add to the message.</param>
		public void Add(string format, object arg0)
		{
			// The formatted text is stored through the single-string Add so Size is updated in one
			// place.
			Add(zwsqb.ilcsh(format, arg0));
		}

		/// <summary>
		/// Adds a new message.
		/// </summary>
		/// <param name="format">A collection of characters to format the message with.</param>
		/// <param name="arg0">The object to add to the message.</param>
		/// <param name="arg1">The second object to add to the message.</param>
		public void Add(string format, object arg0, object arg1)
		{
			Add(zwsqb.ptruf(format, arg0, arg1));
		}

		/// <summary>
		/// Adds a new message.
		/// </summary>
		/// <param name="format">A collection of characters to format the message with.</param>
		/// <param name="arg0">The object to add to the message.</param>
		/// <param name="arg1">The second object to add to the message.</param>
		/// <param name="arg2">The third object to add to the message.</param>
		public void Add(string format, object arg0, object arg1, object arg2)
		{
			Add(zwsqb.ajsfp(format, arg0, arg1, arg2));
		}

		/// <summary>
		/// Adds a new message.
		/// </summary>
		/// <param name="format">A collection of characters to format the message with.</param>
		/// <param name="args">A collection of objects to add to the message.</param>
		public void Add(string format, params object[] args)
		{
			Add(zwsqb.joqrh(format, args));
		}

		/// <summary>
		/// Removes all messages from the collection.
		/// </summary>
		public void Clear()
		{
			lines.Clear();

			// Size is reset together with the list so that it always equals the sum of (length +
			// 2) over the stored lines.
			Size   = 0;
		}

		/// <summary>
		/// Gets an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>An enumerator that iterates through the collection.</returns>
		public IEnumerator<string> GetEnumerator()
		{
			return lines.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Overloaded. Gets the message at the specified index.
		/// </summary>
		/// <param name="lineIndex">The index of the element to return.</param>
		/// <returns>The message.</returns>
		/// <remarks>The collection can be accessed like an array, that is, using square brackets.</remarks>
		public string this[int lineIndex]
		{
			// An index outside 0..Count-1 throws from the underlying list.
			get { return lines[lineIndex]; }
		}

		/// <summary>
		/// Only Add and Clear change this list, which keeps Size in step with its contents.
		/// </summary>
		private List<string> lines = new List<string>();
	}
}

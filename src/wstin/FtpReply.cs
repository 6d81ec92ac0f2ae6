/*
 * Collects the lines of a multi-line FTP reply in order and keeps a running TotalLength.
 * ResponseWriter.WriteReplyAsync reads the lines back by index to encode and send them.
 */
using System.Collections;
using System.Collections.Generic;

namespace wstin
{
    internal class FtpReply : IEnumerable<string>
    {
        private List<string> lines = new List<string>();

        /// <summary>
        /// Counts characters, not bytes. Each line adds its length plus 2 for the CRLF the writer
        /// appends, so the lines "a" and "bc" give 3 + 4 = 7. Only Clear resets it.
        /// </summary>
        public int TotalLength { get; private set; } = 0;

        public int Count
        {
            get { return lines.Count; }
        }

        public string this[int lineIndex]
        {
            get { return lines[lineIndex]; }
        }

        public void Add(string line)
        {
            lines.Add(line);
            TotalLength += line.Length + 2;
        }

        public void AddFormat(string format, object arg0)
        {
            Add(StringUtil.Format(format, arg0));
        }

        public void AddFormat(string format, object arg0, object arg1)
        {
            Add(StringUtil.Format(format, arg0, arg1));
        }

        public void AddFormat(string format, object arg0, object arg1, object arg2)
        {
            Add(StringUtil.Format(format, arg0, arg1, arg2));
        }

        /// <summary>
        /// For one to three arguments the fixed-arity overloads above are chosen first; this one
        /// takes any count.
        /// </summary>
        public void AddFormat(string format, params object[] args)
        {
            Add(StringUtil.Format(format, args));
        }

        public void Clear()
        {
            lines.Clear();
            TotalLength = 0;
        }

        public IEnumerator<string> GetEnumerator()
        {
            return lines.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

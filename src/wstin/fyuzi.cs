using System.Collections;
using System.Collections.Generic;

namespace wstin
{
    /// <summary>
    /// Collects reply lines along with a running length of the text they form once each line ends
    /// in CRLF.
    /// </summary>
    internal class fyuzi : IEnumerable<string>
    {
        private List<string> lines = new List<string>();

        public int raqru { get; private set; } = 0;

        public int fymbi
        {
            get { return lines.Count; }
        }

        public string this[int lineIndex]
        {
            get { return lines[lineIndex]; }
        }

        public void dwysp(string line)
        {
            lines.Add(line);
            // Counts characters, not encoded bytes, plus 2 for CRLF, so "226 Done" adds 10.
            raqru += line.Length + 2;
        }

        public void nnjjb(string format, object arg0)
        {
            dwysp(iynlj.lhuii(format, arg0));
        }

        public void uadjf(string format, object arg0, object arg1)
        {
            dwysp(iynlj.alhad(format, arg0, arg1));
        }

        public void cicma(string format, object arg0, object arg1, object arg2)
        {
            dwysp(iynlj.hjnhy(format, arg0, arg1, arg2));
        }

        public void xzqxr(string format, params object[] args)
        {
            dwysp(iynlj.iokdl(format, args));
        }

        public void ghazo()
        {
            // The length is reset together with the lines so the two stay in step.
            lines.Clear();
            raqru = 0;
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

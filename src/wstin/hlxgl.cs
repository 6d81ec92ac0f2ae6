using System;
using System.Threading.Tasks;

namespace wstin
{
    /// <summary>
    /// Immutable description of one command: canonical id, handler, log format and flags, all set
    /// once by the constructor.
    /// </summary>
    internal class hlxgl
    {
        private string id;
        private Func<ztlmo, string, string, Task> action;
        private string logFormat;
        private bool log;
        private bool isError;
        private bool trimArgument;
        private bool isSensitive;

        /// <summary>
        /// Gets the identifier of the command.
        /// </summary>
        public string whyzp
        {
            get { return id; }
            private set { id = value; }
        }

        /// <summary>
        /// Gets the action for the command.
        /// </summary>
        /// <remarks>
        /// The second argument is the normalized command, the third argument is the command argument.
        /// </remarks>
        public Func<ztlmo, string, string, Task> rjwmx
        {
            get { return action; }
            private set { action = value; }
        }

        /// <summary>
        /// Gets the default command format for logging.
        /// </summary>
        public string cwiuq
        {
            get { return logFormat; }
            private set { logFormat = value; }
        }

        /// <summary>
        /// Gets whether to log this command.
        /// </summary>
        public bool hnida
        {
            get { return log; }
            private set { log = value; }
        }

        /// <summary>
        /// Gets whether this command is an error generating command.
        /// </summary>
        public bool vraev
        {
            get { return isError; }
            private set { isError = value; }
        }

        /// <summary>
        /// Gets whether to do standard argument trimming.
        /// </summary>
        public bool uoeef
        {
            get { return trimArgument; }
            private set { trimArgument = value; }
        }

        /// <summary>
        /// Gets whether the arguments contain potentially sensitive data that should not be logged.
        /// </summary>
        public bool hvnov
        {
            get { return isSensitive; }
            private set { isSensitive = value; }
        }

        /// <summary>
        /// Defaults describe an ordinary command: it is logged, is not an error command, keeps its
        /// argument untrimmed and is not sensitive.
        /// </summary>
        public hlxgl(string commandId, Func<ztlmo, string, string, Task> commandAction, string format, bool logCommand = true, bool errorCommand = false, bool trim = false, bool sensitive = false)
        {
            whyzp = commandId;
            rjwmx = commandAction;
            cwiuq = format;
            hnida = logCommand;
            vraev = errorCommand;
            uoeef = trim;
            hvnov = sensitive;
        }
    }
}

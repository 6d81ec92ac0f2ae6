using System;
using System.Threading.Tasks;

namespace wstin
{
    /// <summary>
    /// Immutable description of one command: name, handler, help text and flags, all set once by
    /// the constructor.
    /// </summary>
    internal class FtpCommandDefinition
    {
        private string id;
        private Func<FtpSession, string, string, Task> action;
        private string helpText;
        private bool requiresLogin;
        private bool allowedDuringTransfer;
        private bool trimArgument;
        private bool closesSession;

        /// <summary>
        /// Gets the name of the command.
        /// </summary>
        public string Name
        {
            get { return id; }
            private set { id = value; }
        }

        /// <summary>
        /// Gets the handler of the command.
        /// </summary>
        /// <remarks>
        /// The second argument is the normalized command, the third argument is the command argument.
        /// </remarks>
        public Func<FtpSession, string, string, Task> Handler
        {
            get { return action; }
            private set { action = value; }
        }

        /// <summary>
        /// Gets the help text shown by HELP and SITE HELP.
        /// </summary>
        public string HelpText
        {
            get { return helpText; }
            private set { helpText = value; }
        }

        /// <summary>
        /// Gets whether the command is refused until the user has logged in.
        /// </summary>
        public bool RequiresLogin
        {
            get { return requiresLogin; }
            private set { requiresLogin = value; }
        }

        /// <summary>
        /// Gets whether the command may run while a data transfer is in progress.
        /// </summary>
        public bool AllowedDuringTransfer
        {
            get { return allowedDuringTransfer; }
            private set { allowedDuringTransfer = value; }
        }

        /// <summary>
        /// Gets whether leading and trailing spaces are trimmed from the argument.
        /// </summary>
        public bool TrimArgument
        {
            get { return trimArgument; }
            private set { trimArgument = value; }
        }

        /// <summary>
        /// Gets whether the session ends once the command has run.
        /// </summary>
        public bool ClosesSession
        {
            get { return closesSession; }
            private set { closesSession = value; }
        }

        /// <summary>
        /// Defaults describe an ordinary command: it needs a login, is refused during a transfer,
        /// keeps its argument untrimmed and does not end the session.
        /// </summary>
        public FtpCommandDefinition(string commandId, Func<FtpSession, string, string, Task> commandAction, string help, bool loginRequired = true, bool duringTransfer = false, bool trim = false, bool closes = false)
        {
            Name = commandId;
            Handler = commandAction;
            HelpText = help;
            RequiresLogin = loginRequired;
            AllowedDuringTransfer = duringTransfer;
            TrimArgument = trim;
            ClosesSession = closes;
        }
    }
}

using System;
using System.Threading.Tasks;

namespace wstin
{
    /// <summary>
    /// Parsed form of one command line: the command word, its argument, and the table entry that
    /// governs how it runs.
    /// </summary>
    internal struct FtpCommand
    {
        /// <summary>
        /// Parsed command.
        /// </summary>
        public string Verb;
        /// <summary>
        /// Argument.
        /// </summary>
        public string Argument;
        private FtpCommandDefinition definition;

        /// <summary>
        /// Gets the help text of the command.
        /// </summary>
        public string HelpText
        {
            get { return definition.HelpText; }
        }

        /// <summary>
        /// Gets whether the command needs a login.
        /// </summary>
        public bool RequiresLogin
        {
            get { return definition.RequiresLogin; }
        }

        /// <summary>
        /// Gets whether the command may run during a data transfer.
        /// </summary>
        public bool AllowedDuringTransfer
        {
            get { return definition.AllowedDuringTransfer; }
        }

        /// <summary>
        /// Gets whether the session ends after this command.
        /// </summary>
        public bool ClosesSession
        {
            get { return definition.ClosesSession; }
        }

        /// <summary>
        /// Gets whether this value was never parsed (default value).
        /// </summary>
        public bool IsUninitialized
        {
            // Null only for a default-constructed value; the parsing constructor always assigns a
            // definition.
            get { return definition == null; }
        }

        /// <summary>
        /// Gets whether this command is of unrecognized type.
        /// </summary>
        public bool IsUnknown
        {
            // Unknown words still get a definition, the shared UnknownCommand placeholder, so they
            // can be logged and answered instead of failing.
            get { return definition == FtpCommandTable.UnknownCommand; }
        }

        /// <summary>
        /// Parses the command.
        /// </summary>
        /// <param name="text">The text read from the client.</param>
        /// <param name="siteCommand">Specifies whether to look the word up among the SITE subcommands.</param>
        public FtpCommand(string text, bool siteCommand = false)
        {
            // Only the first space splits the line, so the argument may contain more spaces. "CMD
            // a b" gives "CMD" and "a b"; "CMD " gives an empty argument.
            int separator = text.IndexOf(' ');
            if (separator >= 0)
            {
                Verb = text.Substring(0, separator);
                Argument = separator + 1 < text.Length ? text.Substring(separator + 1) : string.Empty;
            }
            else
            {
                Verb = text;
                Argument = string.Empty;
            }

            // A known word is replaced by the definition's own id, so callers see one canonical
            // form whatever spelling the lookup accepted.
            if ((siteCommand ? FtpCommandTable.SiteCommands.TryGetValue(Verb, out definition) : FtpCommandTable.Commands.TryGetValue(Verb, out definition)))
                Verb = definition.Name;
            else
            {
                // Unknown words are uppercased to keep logging and replies consistent.
                Verb = Verb.ToUpperInvariant();
                definition = FtpCommandTable.UnknownCommand;
            }

            // By default the argument is kept exactly as sent, since leading or trailing spaces
            // can matter; only definitions that opt in are trimmed.
            if (definition.TrimArgument && (Argument.Length > 0))
                Argument = Argument.Trim();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="session">The command execution context.</param>
        /// <returns>An awaitable operation.</returns>
        public Task RunAsync(FtpSession session)
        {
            if (definition == null)
                throw new InvalidOperationException("Command was not initialized.");

            // A definition with no action, such as the unknown-command placeholder, cannot be run
            // directly.
            if (definition.Handler == null)
                throw new InvalidOperationException("Invalid use of command.");

            return definition.Handler(session, Verb, Argument);
        }
    }
}

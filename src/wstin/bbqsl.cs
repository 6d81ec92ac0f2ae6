using System;
using System.Threading.Tasks;

namespace wstin
{
    /// <summary>
    /// Parsed form of one command line: the command word, its argument, and the table entry that
    /// governs how it runs.
    /// </summary>
    internal struct bbqsl
    {
        /// <summary>
        /// Parsed command.
        /// </summary>
        public string okuae;
        /// <summary>
        /// Argument.
        /// </summary>
        public string ljchz;
        private hlxgl definition;

        /// <summary>
        /// Gets the help text of the command.
        /// </summary>
        public string hdbzm
        {
            get { return definition.cwiuq; }
        }

        /// <summary>
        /// Gets whether the command needs a login.
        /// </summary>
        public bool epibs
        {
            get { return definition.hnida; }
        }

        /// <summary>
        /// Gets whether the command may run during a data transfer.
        /// </summary>
        public bool ttiyf
        {
            get { return definition.vraev; }
        }

        /// <summary>
        /// Gets whether the session ends after this command.
        /// </summary>
        public bool wcmyd
        {
            get { return definition.hvnov; }
        }

        /// <summary>
        /// Gets whether this value was never parsed (default value).
        /// </summary>
        public bool urdob
        {
            // Null only for a default-constructed value; the parsing constructor always assigns a
            // definition.
            get { return definition == null; }
        }

        /// <summary>
        /// Gets whether this command is of unrecognized type.
        /// </summary>
        public bool zuhwo
        {
            // Unknown words still get a definition, the shared tznxa placeholder, so they can be
            // logged and answered instead of failing.
            get { return definition == ivzsw.tznxa; }
        }

        /// <summary>
        /// Parses the command.
        /// </summary>
        /// <param name="text">The text read from the client.</param>
        /// <param name="limited">Specifies whether to look the word up among the SITE subcommands.</param>
        public bbqsl(string text, bool limited = false)
        {
            // Only the first space splits the line, so the argument may contain more spaces. "CMD
            // a b" gives "CMD" and "a b"; "CMD " gives an empty argument.
            int separator = text.IndexOf(' ');
            if (separator >= 0)
            {
                okuae = text.Substring(0, separator);
                ljchz = separator + 1 < text.Length ? text.Substring(separator + 1) : string.Empty;
            }
            else
            {
                okuae = text;
                ljchz = string.Empty;
            }

            // A known word is replaced by the definition's own id, so callers see one canonical
            // form whatever spelling the lookup accepted.
            if ((limited ? ivzsw.zqvtn.TryGetValue(okuae, out definition) : ivzsw.aupjd.TryGetValue(okuae, out definition)))
                okuae = definition.whyzp;
            else
            {
                // Unknown words are uppercased to keep logging and replies consistent.
                okuae = okuae.ToUpperInvariant();
                definition = ivzsw.tznxa;
            }

            // By default the argument is kept exactly as sent, since leading or trailing spaces
            // can matter; only definitions that opt in are trimmed.
            if (definition.uoeef && (ljchz.Length > 0))
                ljchz = ljchz.Trim();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="context">The command execution context.</param>
        /// <returns>An awaitable operation.</returns>
        public Task ksyky(FtpSession context)
        {
            if (definition == null)
                throw new InvalidOperationException("Command was not initialized.");

            // A definition with no action, such as the unknown-command placeholder, cannot be run
            // directly.
            if (definition.rjwmx == null)
                throw new InvalidOperationException("Invalid use of command.");

            return definition.rjwmx(context, okuae, ljchz);
        }
    }
}

/*
 * Builds once, in the static constructor, two case-insensitive tables mapping FTP command names to
 * definitions, one for top-level commands and one for SITE subcommands, plus a fallback definition
 * for names in neither. Each handler is a lambda that takes the session, the command word and its
 * argument and forwards to one FtpSession method; several names share a method and differ only in
 * an extra argument. The booleans after each description set, in order, whether a login is needed,
 * whether the command runs during a transfer, whether its argument is trimmed and whether it
 * closes the session.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
#pragma warning disable 1591
namespace wstin
{
	/// <summary>
	/// Maps FTP command names to handlers along with their login, in-transfer, argument-trimming
	/// and session-closing flags.
	/// </summary>
	internal static class FtpCommandTable
	{
		/// <summary>
		/// Commands by name, case-insensitive.
		/// </summary>
		public static readonly Dictionary<string, FtpCommandDefinition> Commands;

		/// <summary>
		/// SITE subcommands by name, case-insensitive.
		/// </summary>
		public static readonly Dictionary<string, FtpCommandDefinition> SiteCommands;

		/// <summary>
		/// Entry for any name that is in neither table.
		/// </summary>
		public static readonly FtpCommandDefinition UnknownCommand;

		/// <summary>
		/// Runs once before the first use of any member; if it throws, for example on a duplicate
		/// name, every later access to the class fails with TypeInitializationException.
		/// </summary>
		static FtpCommandTable()
		{
			// OrdinalIgnoreCase makes lookups match regardless of case, so "list" and "LIST" find
			// the same entry; it also means names that differ only in case count as duplicates.
			Dictionary<string, FtpCommandDefinition> commands = new Dictionary<string, FtpCommandDefinition>(StringComparer.OrdinalIgnoreCase);
			// True, true: a login is required, and ABOR is among the commands accepted while a
			// transfer runs, like NOOP, QUIT and STAT.
			Add(commands, "ABOR", (FtpSession session, string command, string argument) => session.AborAsync(), "Abort current data transfer.", true, true);
			// A single false lifts only the login requirement; the other flags keep their
			// defaults.
			Add(commands, "ACCT", (FtpSession session, string command, string argument) => session.AcctAsync(argument), "User account.", false);
			// APPE and STOR call the same StorAsync and differ only in the append flag, true here.
			Add(commands, "APPE", (FtpSession session, string command, string argument) => session.StorAsync(command, argument, true), "Append file.");
			// The trailing true trims the argument, while the false before it means no login is
			// required.
			Add(commands, "AUTH", (FtpSession session, string command, string argument) => session.AuthAsync(argument), "Authorize with TLS.", false, false, true);
			Add(commands, "CDUP", (FtpSession session, string command, string argument) => session.CdupAsync(), "Change working directory to its parent.");
			// False, false, true: usable before login, refused during a transfer, argument
			// trimmed.
			Add(commands, "CLNT", (FtpSession session, string command, string argument) => session.ClntAsync(argument), "Client software identification.", false, false, true);
			Add(commands, "CSID", (FtpSession session, string command, string argument) => session.CsidAsync(argument), "Client/Server identification.", false);
			Add(commands, "CWD", (FtpSession session, string command, string argument) => session.CwdAsync(argument), "Change working directory.");
			Add(commands, "DELE", (FtpSession session, string command, string argument) => session.DeleAsync(argument), "Delete file.");
			// EPSV and PASV share PasvAsync, as EPRT and PORT share PortAsync; the last argument
			// tells the extended form apart. All four need a login and trim their argument.
			Add(commands, "EPSV", (FtpSession session, string command, string argument) => session.PasvAsync(command, argument, true), "Extended passive mode of transfer (for IPv6).", true, false, true);
			Add(commands, "EPRT", (FtpSession session, string command, string argument) => session.PortAsync(command, argument, true), "Extended active mode of transfer (for IPv6).", true, false, true);
			Add(commands, "FEAT", (FtpSession session, string command, string argument) => session.FeatAsync(), "List features.", false);
			Add(commands, "HELP", (FtpSession session, string command, string argument) => session.HelpAsync(argument), "Print help.", false, false, true);
			// LIST, MLSD and NLST all run ListAsync, passing the command word along with a
			// different ListingKind.
			Add(commands, "LIST", (FtpSession session, string command, string argument) => session.ListAsync(command, argument, ListingKind.List), "List directory or single file (reports server's local time).");
			// MDTM passes false and MFMT passes true to the same MdtmAsync.
			Add(commands, "MDTM", (FtpSession session, string command, string argument) => session.MdtmAsync(argument, false), "Get or set the last modification time (in UTC).");
			Add(commands, "MFMT", (FtpSession session, string command, string argument) => session.MdtmAsync(argument, true), "Sets the last modification time (in UTC).");
			Add(commands, "MKD", (FtpSession session, string command, string argument) => session.MkdAsync(argument), "Create directory.");
			Add(commands, "MLSD", (FtpSession session, string command, string argument) => session.ListAsync(command, argument, ListingKind.Mlsd), "List directory in machine-processing format.");
			Add(commands, "MLST", (FtpSession session, string command, string argument) => session.MlstAsync(argument), "Get info about single item in machine-processing format.");
			Add(commands, "MODE", (FtpSession session, string command, string argument) => session.ModeAsync(argument), "Set data transfer mode.", true, false, true);
			Add(commands, "NLST", (FtpSession session, string command, string argument) => session.ListAsync(command, argument, ListingKind.Nlst), "List directory (item names only).");
			// False, true: NOOP works before login and while a transfer is in progress.
			Add(commands, "NOOP", (FtpSession session, string command, string argument) => session.NoopAsync(), "No operation.", false, true);
			Add(commands, "OPTS", (FtpSession session, string command, string argument) => session.OptsAsync(argument), "Set options.", false, false, true);
			// USER, PASS and ACCT need no login; trimArgument stays false for PASS, so its
			// argument is not trimmed.
			Add(commands, "PASS", (FtpSession session, string command, string argument) => session.PassAsync(argument), "User password.", false);
			Add(commands, "PASV", (FtpSession session, string command, string argument) => session.PasvAsync(command, argument, false), "Passive mode of transfer.", true, false, true);
			Add(commands, "PBSZ", (FtpSession session, string command, string argument) => session.PbszAsync(argument), "Protection buffer size.", false, false, true);
			Add(commands, "PORT", (FtpSession session, string command, string argument) => session.PortAsync(command, argument, false), "Active mode of transfer.", true, false, true);
			Add(commands, "PROT", (FtpSession session, string command, string argument) => session.ProtAsync(command, argument), "Data transfer protection.", false, false, true);
			Add(commands, "PWD", (FtpSession session, string command, string argument) => session.PwdAsync(), "Print working directory.");
			// QUIT is the only entry with closesSession true; it also needs no login and is
			// accepted during a transfer.
			Add(commands, "QUIT", (FtpSession session, string command, string argument) => session.QuitAsync(), "Close session.", false, true, false, true);
			// REST needs a login, is refused during a transfer and trims its argument.
			Add(commands, "REST", (FtpSession session, string command, string argument) => session.RestAsync(argument), "Restart transfer from specific position.", true, false, true);
			Add(commands, "RETR", (FtpSession session, string command, string argument) => session.RetrAsync(argument), "Download file.");
			Add(commands, "RMD", (FtpSession session, string command, string argument) => session.RmdAsync(argument), "Delete directory.");
			Add(commands, "RNFR", (FtpSession session, string command, string argument) => session.RnfrAsync(argument), "Rename from (first part of rename process).");
			Add(commands, "RNTO", (FtpSession session, string command, string argument) => session.RntoAsync(argument), "Rename to (second part of rename process).");
			// SITE itself needs no login and leaves its argument untrimmed.
			Add(commands, "SITE", (FtpSession session, string command, string argument) => session.SiteAsync(argument), "Custom commands.", false);
			Add(commands, "SIZE", (FtpSession session, string command, string argument) => session.SizeAsync(argument), "Get file length.");
			// STAT needs a login but, unlike most commands, is accepted during a transfer; it also
			// receives the command word.
			Add(commands, "STAT", (FtpSession session, string command, string argument) => session.StatAsync(command, argument), "Print server or transfer status.", true, true);
			Add(commands, "STOR", (FtpSession session, string command, string argument) => session.StorAsync(command, argument, false), "Upload file.");
			Add(commands, "STRU", (FtpSession session, string command, string argument) => session.StruAsync(argument), "Set file structure mode.", true, false, true);
			Add(commands, "SYST", (FtpSession session, string command, string argument) => session.SystAsync(argument), "Print system info.", false);
			Add(commands, "TYPE", (FtpSession session, string command, string argument) => session.TypeAsync(argument), "Set data representation type.", true, false, true);
			Add(commands, "USER", (FtpSession session, string command, string argument) => session.UserAsync(argument), "User name.", false);
			// Each X-prefixed alias calls the same method as its modern name and, like it, uses
			// the default flags, so the two behave alike in this table.
			Add(commands, "XCUP", (FtpSession session, string command, string argument) => session.CdupAsync(), "Legacy alias for 'CDUP'.");
			Add(commands, "XCWD", (FtpSession session, string command, string argument) => session.CwdAsync(argument), "Legacy alias for 'CWD'.");
			Add(commands, "XMKD", (FtpSession session, string command, string argument) => session.MkdAsync(argument), "Legacy alias for 'MKD'.");
			Add(commands, "XPWD", (FtpSession session, string command, string argument) => session.PwdAsync(), "Legacy alias for 'PWD'.");
			Add(commands, "XRMD", (FtpSession session, string command, string argument) => session.RmdAsync(argument), "Legacy alias for 'RMD'.");
			// Published only after every entry is added; the field is readonly and set only here.
			Commands = commands;
			// Both SITE subcommands take the default flags, so they are marked as requiring a
			// login even though SITE itself is not.
			Dictionary<string, FtpCommandDefinition> siteCommands = new Dictionary<string, FtpCommandDefinition>(StringComparer.OrdinalIgnoreCase);
			Add(siteCommands, "HELP", (FtpSession session, string command, string argument) => session.SiteHelpAsync(argument), "Print supported SITE commands.");
			Add(siteCommands, "PSWD", (FtpSession session, string command, string argument) => session.SitePswdAsync(argument), "Change user's password (usage: PSWD <old_password> <new_password>).");
			SiteCommands = siteCommands;
			// This fallback entry has an empty name and all flags false, and its handler receives
			// the command word, uppercased by FtpCommand.
			UnknownCommand = new FtpCommandDefinition("", (FtpSession session, string command, string argument) => session.UnknownCommandAsync(command), "", false, false, false, false);
		}

		/// <summary>
		/// By default a command requires a login, is refused during a transfer, keeps its argument
		/// untrimmed and does not close the session.
		/// </summary>
		private static void Add(Dictionary<string, FtpCommandDefinition> commands, string name, Func<FtpSession, string, string, Task> handler, string description, bool requiresLogin = true, bool allowedDuringTransfer = false, bool trimArgument = false, bool closesSession = false)
		{
			// Dictionary.Add throws ArgumentException on a name already present under the table's
			// comparer, which would abort the static constructor.
			commands.Add(name, new FtpCommandDefinition(name, handler, description, requiresLogin, allowedDuringTransfer, trimArgument, closesSession));
		}
	}
}

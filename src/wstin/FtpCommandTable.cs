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
	internal static class ivzsw
	{
		/// <summary>
		/// Commands by name, case-insensitive.
		/// </summary>
		public static readonly Dictionary<string, hlxgl> aupjd;

		/// <summary>
		/// SITE subcommands by name, case-insensitive.
		/// </summary>
		public static readonly Dictionary<string, hlxgl> zqvtn;

		/// <summary>
		/// Entry for any name that is in neither table.
		/// </summary>
		public static readonly hlxgl tznxa;

		static ivzsw()
		{
			// Names match case-insensitively, so "list" and "LIST" resolve to the same entry.
			Dictionary<string, hlxgl> commands = new Dictionary<string, hlxgl>(StringComparer.OrdinalIgnoreCase);
			// ABOR and NOOP run without a login and are allowed while a transfer is in progress.
			Add(commands, "ABOR", (FtpSession contextProvider, string command, string argument) => contextProvider.AborAsync(), "Abort current data transfer.", true, true);
			Add(commands, "ACCT", (FtpSession contextProvider, string command, string argument) => contextProvider.AcctAsync(argument), "User account.", false);
			// APPE and STOR share one handler, and the flag chooses append over overwrite.
			Add(commands, "APPE", (FtpSession contextProvider, string command, string argument) => contextProvider.StorAsync(command, argument, true), "Append file.");
			// The trailing true trims the argument, while the false before it means no login is
			// required.
			Add(commands, "AUTH", (FtpSession contextProvider, string command, string argument) => contextProvider.AuthAsync(argument), "Authorize with TLS.", false, false, true);
			Add(commands, "CDUP", (FtpSession contextProvider, string command, string argument) => contextProvider.CdupAsync(), "Change working directory to its parent.");
			Add(commands, "CLNT", (FtpSession contextProvider, string command, string argument) => contextProvider.ClntAsync(argument), "Client software identification.", false, false, true);
			Add(commands, "CSID", (FtpSession contextProvider, string command, string argument) => contextProvider.CsidAsync(argument), "Client/Server identification.", false);
			Add(commands, "CWD", (FtpSession contextProvider, string command, string argument) => contextProvider.CwdAsync(argument), "Change working directory.");
			Add(commands, "DELE", (FtpSession contextProvider, string command, string argument) => contextProvider.DeleAsync(argument), "Delete file.");
			// EPSV and PASV share one handler, and EPRT and PORT share another; the flag selects
			// the extended form.
			Add(commands, "EPSV", (FtpSession contextProvider, string command, string argument) => contextProvider.PasvAsync(command, argument, true), "Extended passive mode of transfer (for IPv6).", true, false, true);
			Add(commands, "EPRT", (FtpSession contextProvider, string command, string argument) => contextProvider.PortAsync(command, argument, true), "Extended active mode of transfer (for IPv6).", true, false, true);
			Add(commands, "FEAT", (FtpSession contextProvider, string command, string argument) => contextProvider.FeatAsync(), "List features.", false);
			Add(commands, "HELP", (FtpSession contextProvider, string command, string argument) => contextProvider.HelpAsync(argument), "Print help.", false, false, true);
			// LIST, MLSD and NLST share one listing handler and differ only in the output format
			// passed to it.
			Add(commands, "LIST", (FtpSession contextProvider, string command, string argument) => contextProvider.ListAsync(command, argument, idows.pnlaf), "List directory or single file (reports server's local time).");
			Add(commands, "MDTM", (FtpSession contextProvider, string command, string argument) => contextProvider.MdtmAsync(argument, false), "Get or set the last modification time (in UTC).");
			// MDTM and MFMT share one handler, and the flag selects the set-only form.
			Add(commands, "MFMT", (FtpSession contextProvider, string command, string argument) => contextProvider.MdtmAsync(argument, true), "Sets the last modification time (in UTC).");
			Add(commands, "MKD", (FtpSession contextProvider, string command, string argument) => contextProvider.MkdAsync(argument), "Create directory.");
			Add(commands, "MLSD", (FtpSession contextProvider, string command, string argument) => contextProvider.ListAsync(command, argument, idows.vqjid), "List directory in machine-processing format.");
			Add(commands, "MLST", (FtpSession contextProvider, string command, string argument) => contextProvider.MlstAsync(argument), "Get info about single item in machine-processing format.");
			Add(commands, "MODE", (FtpSession contextProvider, string command, string argument) => contextProvider.ModeAsync(argument), "Set data transfer mode.", true, false, true);
			Add(commands, "NLST", (FtpSession contextProvider, string command, string argument) => contextProvider.ListAsync(command, argument, idows.qgguk), "List directory (item names only).");
			Add(commands, "NOOP", (FtpSession contextProvider, string command, string argument) => contextProvider.NoopAsync(), "No operation.", false, true);
			Add(commands, "OPTS", (FtpSession contextProvider, string command, string argument) => contextProvider.OptsAsync(argument), "Set options.", false, false, true);
			Add(commands, "PASS", (FtpSession contextProvider, string command, string argument) => contextProvider.PassAsync(argument), "User password.", false);
			Add(commands, "PASV", (FtpSession contextProvider, string command, string argument) => contextProvider.PasvAsync(command, argument, false), "Passive mode of transfer.", true, false, true);
			Add(commands, "PBSZ", (FtpSession contextProvider, string command, string argument) => contextProvider.PbszAsync(argument), "Protection buffer size.", false, false, true);
			Add(commands, "PORT", (FtpSession contextProvider, string command, string argument) => contextProvider.PortAsync(command, argument, false), "Active mode of transfer.", true, false, true);
			Add(commands, "PROT", (FtpSession contextProvider, string command, string argument) => contextProvider.ProtAsync(command, argument), "Data transfer protection.", false, false, true);
			Add(commands, "PWD", (FtpSession contextProvider, string command, string argument) => contextProvider.PwdAsync(), "Print working directory.");
			// QUIT is the only command marked as closing the session, and it is allowed during a
			// transfer without a login.
			Add(commands, "QUIT", (FtpSession contextProvider, string command, string argument) => contextProvider.QuitAsync(), "Close session.", false, true, false, true);
			Add(commands, "REST", (FtpSession contextProvider, string command, string argument) => contextProvider.RestAsync(argument), "Restart transfer from specific position.", true, false, true);
			Add(commands, "RETR", (FtpSession contextProvider, string command, string argument) => contextProvider.RetrAsync(argument), "Download file.");
			Add(commands, "RMD", (FtpSession contextProvider, string command, string argument) => contextProvider.RmdAsync(argument), "Delete directory.");
			Add(commands, "RNFR", (FtpSession contextProvider, string command, string argument) => contextProvider.RnfrAsync(argument), "Rename from (first part of rename process).");
			Add(commands, "RNTO", (FtpSession contextProvider, string command, string argument) => contextProvider.RntoAsync(argument), "Rename to (second part of rename process).");
			Add(commands, "SITE", (FtpSession contextProvider, string command, string argument) => contextProvider.SiteAsync(argument), "Custom commands.", false);
			Add(commands, "SIZE", (FtpSession contextProvider, string command, string argument) => contextProvider.SizeAsync(argument), "Get file length.");
			// STAT may run during a transfer, presumably so that it can report transfer status.
			Add(commands, "STAT", (FtpSession contextProvider, string command, string argument) => contextProvider.StatAsync(command, argument), "Print server or transfer status.", true, true);
			Add(commands, "STOR", (FtpSession contextProvider, string command, string argument) => contextProvider.StorAsync(command, argument, false), "Upload file.");
			Add(commands, "STRU", (FtpSession contextProvider, string command, string argument) => contextProvider.StruAsync(argument), "Set file structure mode.", true, false, true);
			Add(commands, "SYST", (FtpSession contextProvider, string command, string argument) => contextProvider.SystAsync(argument), "Print system info.", false);
			Add(commands, "TYPE", (FtpSession contextProvider, string command, string argument) => contextProvider.TypeAsync(argument), "Set data representation type.", true, false, true);
			Add(commands, "USER", (FtpSession contextProvider, string command, string argument) => contextProvider.UserAsync(argument), "User name.", false);
			// Each legacy X-alias calls the same handler as its modern counterpart, so their
			// behaviour stays identical.
			Add(commands, "XCUP", (FtpSession contextProvider, string command, string argument) => contextProvider.CdupAsync(), "Legacy alias for 'CDUP'.");
			Add(commands, "XCWD", (FtpSession contextProvider, string command, string argument) => contextProvider.CwdAsync(argument), "Legacy alias for 'CWD'.");
			Add(commands, "XMKD", (FtpSession contextProvider, string command, string argument) => contextProvider.MkdAsync(argument), "Legacy alias for 'MKD'.");
			Add(commands, "XPWD", (FtpSession contextProvider, string command, string argument) => contextProvider.PwdAsync(), "Legacy alias for 'PWD'.");
			Add(commands, "XRMD", (FtpSession contextProvider, string command, string argument) => contextProvider.RmdAsync(argument), "Legacy alias for 'RMD'.");
			// The table is complete at this point; Add throws on a duplicate name, so every name
			// must be unique.
			aupjd = commands;
			// SITE subcommands live in a separate case-insensitive table that is dispatched
			// through the SITE handler.
			Dictionary<string, hlxgl> siteCommands = new Dictionary<string, hlxgl>(StringComparer.OrdinalIgnoreCase);
			Add(siteCommands, "HELP", (FtpSession contextProvider, string command, string argument) => contextProvider.SiteHelpAsync(argument), "Print supported SITE commands.");
			Add(siteCommands, "PSWD", (FtpSession contextProvider, string command, string argument) => contextProvider.SitePswdAsync(argument), "Change user's password (usage: PSWD <old_password> <new_password>).");
			zqvtn = siteCommands;
			// This fallback entry has an empty name and all flags false, and its handler receives
			// the command word, uppercased by bbqsl.
			tznxa = new hlxgl("", (FtpSession contextProvider, string command, string argument) => contextProvider.UnknownCommandAsync(command), "", false, false, false, false);
		}

		/// <summary>
		/// By default a command requires a login, is refused during a transfer, keeps its argument
		/// untrimmed and does not close the session.
		/// </summary>
		private static void Add(Dictionary<string, hlxgl> commands, string name, Func<FtpSession, string, string, Task> handler, string description, bool requiresLogin = true, bool allowedDuringTransfer = false, bool trimArgument = false, bool closesSession = false)
		{
			commands.Add(name, new hlxgl(name, handler, description, requiresLogin, allowedDuringTransfer, trimArgument, closesSession));
		}
	}
}

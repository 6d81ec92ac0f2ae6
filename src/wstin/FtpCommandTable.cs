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
			Add(commands, "ABOR", (FtpSession contextProvider, string command, string argument) => contextProvider.viieg(), "Abort current data transfer.", true, true);
			Add(commands, "ACCT", (FtpSession contextProvider, string command, string argument) => contextProvider.xhpsn(argument), "User account.", false);
			// APPE and STOR share one handler, and the flag chooses append over overwrite.
			Add(commands, "APPE", (FtpSession contextProvider, string command, string argument) => contextProvider.lflts(command, argument, true), "Append file.");
			// The trailing true trims the argument, while the false before it means no login is
			// required.
			Add(commands, "AUTH", (FtpSession contextProvider, string command, string argument) => contextProvider.wkgrk(argument), "Authorize with TLS.", false, false, true);
			Add(commands, "CDUP", (FtpSession contextProvider, string command, string argument) => contextProvider.yrpqq(), "Change working directory to its parent.");
			Add(commands, "CLNT", (FtpSession contextProvider, string command, string argument) => contextProvider.uznxp(argument), "Client software identification.", false, false, true);
			Add(commands, "CSID", (FtpSession contextProvider, string command, string argument) => contextProvider.ppovr(argument), "Client/Server identification.", false);
			Add(commands, "CWD", (FtpSession contextProvider, string command, string argument) => contextProvider.lifin(argument), "Change working directory.");
			Add(commands, "DELE", (FtpSession contextProvider, string command, string argument) => contextProvider.mvyyx(argument), "Delete file.");
			// EPSV and PASV share one handler, and EPRT and PORT share another; the flag selects
			// the extended form.
			Add(commands, "EPSV", (FtpSession contextProvider, string command, string argument) => contextProvider.xdjud(command, argument, true), "Extended passive mode of transfer (for IPv6).", true, false, true);
			Add(commands, "EPRT", (FtpSession contextProvider, string command, string argument) => contextProvider.yfcyh(command, argument, true), "Extended active mode of transfer (for IPv6).", true, false, true);
			Add(commands, "FEAT", (FtpSession contextProvider, string command, string argument) => contextProvider.wpgrf(), "List features.", false);
			Add(commands, "HELP", (FtpSession contextProvider, string command, string argument) => contextProvider.ylgbb(argument), "Print help.", false, false, true);
			// LIST, MLSD and NLST share one listing handler and differ only in the output format
			// passed to it.
			Add(commands, "LIST", (FtpSession contextProvider, string command, string argument) => contextProvider.fwapk(command, argument, idows.pnlaf), "List directory or single file (reports server's local time).");
			Add(commands, "MDTM", (FtpSession contextProvider, string command, string argument) => contextProvider.kfldk(argument, false), "Get or set the last modification time (in UTC).");
			// MDTM and MFMT share one handler, and the flag selects the set-only form.
			Add(commands, "MFMT", (FtpSession contextProvider, string command, string argument) => contextProvider.kfldk(argument, true), "Sets the last modification time (in UTC).");
			Add(commands, "MKD", (FtpSession contextProvider, string command, string argument) => contextProvider.npqcu(argument), "Create directory.");
			Add(commands, "MLSD", (FtpSession contextProvider, string command, string argument) => contextProvider.fwapk(command, argument, idows.vqjid), "List directory in machine-processing format.");
			Add(commands, "MLST", (FtpSession contextProvider, string command, string argument) => contextProvider.wdjlz(argument), "Get info about single item in machine-processing format.");
			Add(commands, "MODE", (FtpSession contextProvider, string command, string argument) => contextProvider.lxhkl(argument), "Set data transfer mode.", true, false, true);
			Add(commands, "NLST", (FtpSession contextProvider, string command, string argument) => contextProvider.fwapk(command, argument, idows.qgguk), "List directory (item names only).");
			Add(commands, "NOOP", (FtpSession contextProvider, string command, string argument) => contextProvider.fcxke(), "No operation.", false, true);
			Add(commands, "OPTS", (FtpSession contextProvider, string command, string argument) => contextProvider.vepop(argument), "Set options.", false, false, true);
			Add(commands, "PASS", (FtpSession contextProvider, string command, string argument) => contextProvider.yvmwh(argument), "User password.", false);
			Add(commands, "PASV", (FtpSession contextProvider, string command, string argument) => contextProvider.xdjud(command, argument, false), "Passive mode of transfer.", true, false, true);
			Add(commands, "PBSZ", (FtpSession contextProvider, string command, string argument) => contextProvider.zatpl(argument), "Protection buffer size.", false, false, true);
			Add(commands, "PORT", (FtpSession contextProvider, string command, string argument) => contextProvider.yfcyh(command, argument, false), "Active mode of transfer.", true, false, true);
			Add(commands, "PROT", (FtpSession contextProvider, string command, string argument) => contextProvider.dnpie(command, argument), "Data transfer protection.", false, false, true);
			Add(commands, "PWD", (FtpSession contextProvider, string command, string argument) => contextProvider.rtddj(), "Print working directory.");
			// QUIT is the only command marked as closing the session, and it is allowed during a
			// transfer without a login.
			Add(commands, "QUIT", (FtpSession contextProvider, string command, string argument) => contextProvider.vnkrb(), "Close session.", false, true, false, true);
			Add(commands, "REST", (FtpSession contextProvider, string command, string argument) => contextProvider.jsvpu(argument), "Restart transfer from specific position.", true, false, true);
			Add(commands, "RETR", (FtpSession contextProvider, string command, string argument) => contextProvider.susje(argument), "Download file.");
			Add(commands, "RMD", (FtpSession contextProvider, string command, string argument) => contextProvider.kkxnn(argument), "Delete directory.");
			Add(commands, "RNFR", (FtpSession contextProvider, string command, string argument) => contextProvider.ucqbv(argument), "Rename from (first part of rename process).");
			Add(commands, "RNTO", (FtpSession contextProvider, string command, string argument) => contextProvider.qshim(argument), "Rename to (second part of rename process).");
			Add(commands, "SITE", (FtpSession contextProvider, string command, string argument) => contextProvider.imuab(argument), "Custom commands.", false);
			Add(commands, "SIZE", (FtpSession contextProvider, string command, string argument) => contextProvider.fvxgg(argument), "Get file length.");
			// STAT may run during a transfer, presumably so that it can report transfer status.
			Add(commands, "STAT", (FtpSession contextProvider, string command, string argument) => contextProvider.rzgmf(command, argument), "Print server or transfer status.", true, true);
			Add(commands, "STOR", (FtpSession contextProvider, string command, string argument) => contextProvider.lflts(command, argument, false), "Upload file.");
			Add(commands, "STRU", (FtpSession contextProvider, string command, string argument) => contextProvider.dyjuh(argument), "Set file structure mode.", true, false, true);
			Add(commands, "SYST", (FtpSession contextProvider, string command, string argument) => contextProvider.mpbbe(argument), "Print system info.", false);
			Add(commands, "TYPE", (FtpSession contextProvider, string command, string argument) => contextProvider.ypgag(argument), "Set data representation type.", true, false, true);
			Add(commands, "USER", (FtpSession contextProvider, string command, string argument) => contextProvider.qlpyi(argument), "User name.", false);
			// Each legacy X-alias calls the same handler as its modern counterpart, so their
			// behaviour stays identical.
			Add(commands, "XCUP", (FtpSession contextProvider, string command, string argument) => contextProvider.yrpqq(), "Legacy alias for 'CDUP'.");
			Add(commands, "XCWD", (FtpSession contextProvider, string command, string argument) => contextProvider.lifin(argument), "Legacy alias for 'CWD'.");
			Add(commands, "XMKD", (FtpSession contextProvider, string command, string argument) => contextProvider.npqcu(argument), "Legacy alias for 'MKD'.");
			Add(commands, "XPWD", (FtpSession contextProvider, string command, string argument) => contextProvider.rtddj(), "Legacy alias for 'PWD'.");
			Add(commands, "XRMD", (FtpSession contextProvider, string command, string argument) => contextProvider.kkxnn(argument), "Legacy alias for 'RMD'.");
			// The table is complete at this point; Add throws on a duplicate name, so every name
			// must be unique.
			aupjd = commands;
			// SITE subcommands live in a separate case-insensitive table that is dispatched
			// through the SITE handler.
			Dictionary<string, hlxgl> siteCommands = new Dictionary<string, hlxgl>(StringComparer.OrdinalIgnoreCase);
			Add(siteCommands, "HELP", (FtpSession contextProvider, string command, string argument) => contextProvider.viteu(argument), "Print supported SITE commands.");
			Add(siteCommands, "PSWD", (FtpSession contextProvider, string command, string argument) => contextProvider.btnmy(argument), "Change user's password (usage: PSWD <old_password> <new_password>).");
			zqvtn = siteCommands;
			// This fallback entry has an empty name and all flags false, and its handler receives
			// the command word, uppercased by bbqsl.
			tznxa = new hlxgl("", (FtpSession contextProvider, string command, string argument) => contextProvider.qysfv(command), "", false, false, false, false);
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

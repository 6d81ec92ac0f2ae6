/*
 * Builds a fixed table, once per process in the static constructor, that maps each FTP command
 * verb to a definition holding its handler, its help text and three flags: whether login is
 * required, whether it is allowed during a data transfer, and whether it closes the session. Each
 * handler is a lambda that passes the session, the command name and its argument on to a method of
 * FtpSessionHandler and returns that method's Task. The filled dictionary is wrapped in gskmi and
 * exposed as Commands. UnknownCommand is a separate definition, not in the table, whose handler
 * receives the command name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obdevio {
internal static class FtpCommandTable {
	public static readonly gskmi<string, FtpCommandDefinition> Commands;
	public static readonly FtpCommandDefinition UnknownCommand;
	static FtpCommandTable() {
		// With OrdinalIgnoreCase, "user", "User" and "USER" are the same key. Dictionary.Add
		// throws on a duplicate key, so listing a verb twice makes the static constructor fail and
		// leaves the type unusable.
		Dictionary<string, FtpCommandDefinition> commands = new Dictionary<string, FtpCommandDefinition>(StringComparer.OrdinalIgnoreCase);
		// ABOR and NOOP are also allowed during a data transfer.
		Add(commands, "ABOR", (session, command, argument) => session.jprlv(), "Abort current data transfer.", requiresLogin: true, allowedDuringTransfer: true);
		// APPE and STOR call the same method, miqkd; the last argument is true for APPE and false
		// for STOR.
		Add(commands, "APPE", (session, command, argument) => session.miqkd(command, argument, true), "Append file.");
		// Commands passing requiresLogin false can be used before login, such as AUTH, USER and
		// PASS.
		Add(commands, "AUTH", (session, command, argument) => session.pejfp(argument), "Authorize with TLS.", requiresLogin: false);
		Add(commands, "CDUP", (session, command, argument) => session.fkipz(argument), "Change working directory to its parent.");
		Add(commands, "CLNT", (session, command, argument) => session.lqjpl(argument), "Client software identification.", requiresLogin: false);
		Add(commands, "CWD", (session, command, argument) => session.vkmlt(argument), "Change working directory.");
		Add(commands, "DELE", (session, command, argument) => session.pazvf(argument), "Delete file.");
		// EPSV shares kyfve with PASV, and EPRT shares cwrzi with PORT. The last argument is true
		// for the extended form and false for the plain one.
		Add(commands, "EPSV", (session, command, argument) => session.kyfve(command, argument, true), "Extended passive mode of transfer (for IPv6).");
		Add(commands, "EPRT", (session, command, argument) => session.cwrzi(command, argument, true), "Extended active mode of transfer (for IPv6).");
		Add(commands, "FEAT", (session, command, argument) => session.qemys(), "List features.", requiresLogin: false);
		Add(commands, "HELP", (session, command, argument) => session.nojes(argument), "Print help.", requiresLogin: false);
		// LIST, MLSD and NLST all go through upfiq and differ only in the mjgey value they pass.
		Add(commands, "LIST", (session, command, argument) => session.upfiq(command, argument, mjgey.oiktz), "List directory or single file (reports server's local time).");
		Add(commands, "MDTM", (session, command, argument) => session.npdem(argument), "Get or set last modification time (in UTC).");
		Add(commands, "MKD", (session, command, argument) => session.gzvye(argument), "Create directory.");
		Add(commands, "MLSD", (session, command, argument) => session.upfiq(command, argument, mjgey.ytbso), "List directory in machine-processing format.");
		Add(commands, "MLST", (session, command, argument) => session.zyvdu(argument), "Get info about single item in machine-processing format.");
		Add(commands, "MODE", (session, command, argument) => session.qlegz(argument), "Set data transfer mode.");
		Add(commands, "NLST", (session, command, argument) => session.upfiq(command, argument, mjgey.zubuc), "List directory (item names only).");
		Add(commands, "NOOP", (session, command, argument) => session.womyj(), "No operation.", requiresLogin: false, allowedDuringTransfer: true);
		Add(commands, "OPTS", (session, command, argument) => session.kxzcj(argument), "Set options.", requiresLogin: false);
		Add(commands, "PASS", (session, command, argument) => session.zgsaf(argument), "User password.", requiresLogin: false);
		Add(commands, "PASV", (session, command, argument) => session.kyfve(command, argument, false), "Passive mode of transfer.");
		Add(commands, "PBSZ", (session, command, argument) => session.xfrpz(command, argument), "Protection buffer size.");
		Add(commands, "PORT", (session, command, argument) => session.cwrzi(command, argument, false), "Active mode of transfer.");
		Add(commands, "PROT", (session, command, argument) => session.xnpaz(command, argument), "Data transfer protection.");
		Add(commands, "PWD", (session, command, argument) => session.zcriu(), "Print working directory.");
		// QUIT is the only entry with closesSession set. It is also allowed before login and
		// during a transfer.
		Add(commands, "QUIT", (session, command, argument) => session.fikbk(), "Close session.", requiresLogin: false, allowedDuringTransfer: true, closesSession: true);
		Add(commands, "REST", (session, command, argument) => session.teecv(argument), "Restart transfer from specific position.");
		Add(commands, "RETR", (session, command, argument) => session.kxcfn(argument), "Download file.");
		Add(commands, "RMD", (session, command, argument) => session.bxnkv(argument), "Delete directory.");
		Add(commands, "RNFR", (session, command, argument) => session.kydis(argument), "Rename from (first part of rename process).");
		Add(commands, "RNTO", (session, command, argument) => session.thqsi(argument), "Rename to (second part of rename process).");
		Add(commands, "SITE", (session, command, argument) => session.zgyrx(argument), "Custom commands.", requiresLogin: false);
		Add(commands, "SIZE", (session, command, argument) => session.xjtns(argument), "Get file length.");
		Add(commands, "STOR", (session, command, argument) => session.miqkd(command, argument, false), "Upload file.");
		Add(commands, "STRU", (session, command, argument) => session.usgqw(argument), "Set file structure mode.");
		Add(commands, "SYST", (session, command, argument) => session.khnuf(argument), "Print system info.", requiresLogin: false);
		Add(commands, "TYPE", (session, command, argument) => session.mgjtg(argument), "Set data representation type.");
		Add(commands, "USER", (session, command, argument) => session.ntiva(argument), "User name.", requiresLogin: false);
		// Each X-prefixed alias calls the same session method as its modern name. Changing one
		// entry's handler therefore leaves its alias on the old behaviour unless both are edited.
		Add(commands, "XCUP", (session, command, argument) => session.fkipz(argument), "Legacy alias for 'CDUP'.");
		Add(commands, "XCWD", (session, command, argument) => session.vkmlt(argument), "Legacy alias for 'CWD'.");
		Add(commands, "XMKD", (session, command, argument) => session.gzvye(argument), "Legacy alias for 'MKD'.");
		Add(commands, "XPWD", (session, command, argument) => session.zcriu(), "Legacy alias for 'PWD'.");
		Add(commands, "XRMD", (session, command, argument) => session.bxnkv(argument), "Legacy alias for 'RMD'.");
		// The table is wrapped only after every Add has run, so Commands is never seen partly
		// filled.
		Commands = new gskmi<string, FtpCommandDefinition>(commands);
		// The empty name keeps this definition apart from every real verb. All three flags are
		// false, and its handler passes the command rather than the argument to sbknf.
		UnknownCommand = new FtpCommandDefinition("", (session, command, argument) => session.sbknf(command), "", false, false, false);
	}

	/// <summary>
	/// The defaults are login required, not allowed during a transfer, and not closing the session.
	/// Most entries omit the flags, so a command meant to work before login must pass requiresLogin
	/// false explicitly.
	/// </summary>
	private static void Add(Dictionary<string, FtpCommandDefinition> commands, string name, Func<FtpSessionHandler, string, string, Task> handler, string description, bool requiresLogin = true, bool allowedDuringTransfer = false, bool closesSession = false) {
		// The name is stored both as the key and inside the definition, so the definition carries
		// its verb even when it is used apart from the table.
		commands.Add(name, new FtpCommandDefinition(name, handler, description, requiresLogin, allowedDuringTransfer, closesSession));
	}
}
}

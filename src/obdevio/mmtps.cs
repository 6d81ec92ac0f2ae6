using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obdevio {
/// <summary>
/// Static table of every FTP command the server accepts, built once and then read-only.
/// </summary>
internal static class mmtps {
	public static readonly gskmi<string, tlfhq> xxeuj;
	public static readonly tlfhq eahav;
	static mmtps() {
		// Keys ignore case, so "retr", "Retr" and "RETR" all resolve to the same entry.
		Dictionary<string, tlfhq> fastCommandDel = new Dictionary<string, tlfhq>(StringComparer.OrdinalIgnoreCase);
		// ABOR and NOOP are allowed both before and after login, so a client can abort or keep
		// alive at any time.
		AddCommand(fastCommandDel, "ABOR", (session, command, argument) => session.jprlv(), "Abort current data transfer.", supportedInAuthenticated: true, supportedInUnauthenticated: true);
		AddCommand(fastCommandDel, "APPE", (session, command, argument) => session.miqkd(command, argument, true), "Append file.");
		// Commands passing supportedInAuthenticated false can only be used before login, such as
		// AUTH, USER and PASS.
		AddCommand(fastCommandDel, "AUTH", (session, command, argument) => session.pejfp(argument), "Authorize with TLS.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "CDUP", (session, command, argument) => session.fkipz(argument), "Change working directory to its parent.");
		AddCommand(fastCommandDel, "CLNT", (session, command, argument) => session.lqjpl(argument), "Client software identification.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "CWD", (session, command, argument) => session.vkmlt(argument), "Change working directory.");
		AddCommand(fastCommandDel, "DELE", (session, command, argument) => session.pazvf(argument), "Delete file.");
		// EPSV and PASV share one handler; the flag selects the extended form.
		AddCommand(fastCommandDel, "EPSV", (session, command, argument) => session.kyfve(command, argument, true), "Extended passive mode of transfer (for IPv6).");
		AddCommand(fastCommandDel, "EPRT", (session, command, argument) => session.cwrzi(command, argument, true), "Extended active mode of transfer (for IPv6).");
		AddCommand(fastCommandDel, "FEAT", (session, command, argument) => session.qemys(), "List features.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "HELP", (session, command, argument) => session.nojes(argument), "Print help.", supportedInAuthenticated: false);
		// LIST, MLSD and NLST share one handler and differ only in the listing format passed.
		AddCommand(fastCommandDel, "LIST", (session, command, argument) => session.upfiq(command, argument, mjgey.oiktz), "List directory or single file (reports server's local time).");
		AddCommand(fastCommandDel, "MDTM", (session, command, argument) => session.npdem(argument), "Get or set last modification time (in UTC).");
		AddCommand(fastCommandDel, "MKD", (session, command, argument) => session.gzvye(argument), "Create directory.");
		AddCommand(fastCommandDel, "MLSD", (session, command, argument) => session.upfiq(command, argument, mjgey.ytbso), "List directory in machine-processing format.");
		AddCommand(fastCommandDel, "MLST", (session, command, argument) => session.zyvdu(argument), "Get info about single item in machine-processing format.");
		AddCommand(fastCommandDel, "MODE", (session, command, argument) => session.qlegz(argument), "Set data transfer mode.");
		AddCommand(fastCommandDel, "NLST", (session, command, argument) => session.upfiq(command, argument, mjgey.zubuc), "List directory (item names only).");
		AddCommand(fastCommandDel, "NOOP", (session, command, argument) => session.womyj(), "No operation.", supportedInAuthenticated: false, supportedInUnauthenticated: true);
		AddCommand(fastCommandDel, "OPTS", (session, command, argument) => session.kxzcj(argument), "Set options.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "PASS", (session, command, argument) => session.zgsaf(argument), "User password.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "PASV", (session, command, argument) => session.kyfve(command, argument, false), "Passive mode of transfer.");
		AddCommand(fastCommandDel, "PBSZ", (session, command, argument) => session.xfrpz(command, argument), "Protection buffer size.");
		AddCommand(fastCommandDel, "PORT", (session, command, argument) => session.cwrzi(command, argument, false), "Active mode of transfer.");
		AddCommand(fastCommandDel, "PROT", (session, command, argument) => session.xnpaz(command, argument), "Data transfer protection.");
		AddCommand(fastCommandDel, "PWD", (session, command, argument) => session.zcriu(), "Print working directory.");
		// QUIT is the only entry that ends the session.
		AddCommand(fastCommandDel, "QUIT", (session, command, argument) => session.fikbk(), "Close session.", supportedInAuthenticated: false, supportedInUnauthenticated: true, endsSession: true);
		AddCommand(fastCommandDel, "REST", (session, command, argument) => session.teecv(argument), "Restart transfer from specific position.");
		AddCommand(fastCommandDel, "RETR", (session, command, argument) => session.kxcfn(argument), "Download file.");
		AddCommand(fastCommandDel, "RMD", (session, command, argument) => session.bxnkv(argument), "Delete directory.");
		AddCommand(fastCommandDel, "RNFR", (session, command, argument) => session.kydis(argument), "Rename from (first part of rename process).");
		AddCommand(fastCommandDel, "RNTO", (session, command, argument) => session.thqsi(argument), "Rename to (second part of rename process).");
		AddCommand(fastCommandDel, "SITE", (session, command, argument) => session.zgyrx(argument), "Custom commands.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "SIZE", (session, command, argument) => session.xjtns(argument), "Get file length.");
		AddCommand(fastCommandDel, "STOR", (session, command, argument) => session.miqkd(command, argument, false), "Upload file.");
		AddCommand(fastCommandDel, "STRU", (session, command, argument) => session.usgqw(argument), "Set file structure mode.");
		AddCommand(fastCommandDel, "SYST", (session, command, argument) => session.khnuf(argument), "Print system info.", supportedInAuthenticated: false);
		AddCommand(fastCommandDel, "TYPE", (session, command, argument) => session.mgjtg(argument), "Set data representation type.");
		AddCommand(fastCommandDel, "USER", (session, command, argument) => session.ntiva(argument), "User name.", supportedInAuthenticated: false);
		// Legacy X-prefixed aliases map to the same handlers as their modern names.
		AddCommand(fastCommandDel, "XCUP", (session, command, argument) => session.fkipz(argument), "Legacy alias for 'CDUP'.");
		AddCommand(fastCommandDel, "XCWD", (session, command, argument) => session.vkmlt(argument), "Legacy alias for 'CWD'.");
		AddCommand(fastCommandDel, "XMKD", (session, command, argument) => session.gzvye(argument), "Legacy alias for 'MKD'.");
		AddCommand(fastCommandDel, "XPWD", (session, command, argument) => session.zcriu(), "Legacy alias for 'PWD'.");
		AddCommand(fastCommandDel, "XRMD", (session, command, argument) => session.bxnkv(argument), "Legacy alias for 'RMD'.");
		// Wrapping happens after every entry is added, so the table never changes after this
		// point.
		xxeuj = new gskmi<string, tlfhq>(fastCommandDel);
		// Fallback entry with an empty name and no permitted state, used for commands not in the
		// table.
		eahav = new tlfhq("", (session, command, argument) => session.sbknf(command), "", false, false, false);
	}

	/// <summary>
	/// Dictionary.Add throws on a repeated name, so registering a command twice fails at type
	/// initialization.
	/// </summary>
	private static void AddCommand(Dictionary<string, tlfhq> commands, string name, Func<FtpSessionHandler, string, string, Task> handler, string description, bool supportedInAuthenticated = true, bool supportedInUnauthenticated = false, bool endsSession = false) {
		commands.Add(name, new tlfhq(name, handler, description, supportedInAuthenticated, supportedInUnauthenticated, endsSession));
	}
}
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class ztlmo : bphfd, IDisposable, fffhi, vdacx
	{
		/// <summary>
		/// Dispatches a SITE command. An empty argument or a bare HELP goes to the help listing;
		/// anything else is parsed and run against this session.
		/// </summary>
		private async Task ProcessSiteCommand(string arguments)
		{
			if (!iynlj.eazjd(arguments) && !iynlj.ergyh(arguments, "HELP"))
			{
				bbqsl siteCommand = new bbqsl(arguments, true);
				// An unrecognized SITE verb gets a 502 reply and is never executed.
				if (siteCommand.zuhwo)
				{
					await this.xzksm("502 SITE command '{0}' not implemented.", siteCommand.okuae).ConfigureAwait(false);
					return;
				}
				await siteCommand.ksyky(this).ConfigureAwait(false);
			}
			else
			{
				await this.viteu(arguments).ConfigureAwait(false);
			}
		}

		private async Task ProcessSiteHelp(string arguments)
		{
			// With no argument, the whole SITE command table is listed as a 214 multi-line reply,
			// one " NAME - description" line per entry. Names are padded to four characters so the
			// descriptions line up.
			if (iynlj.eazjd(arguments))
			{
				// The shared reply buffer is cleared first so lines from an earlier multi-line
				// reply are not sent again.
				this.gyfzy.ghazo();
				this.gyfzy.dwysp("214-Supported SITE commands:");
				Dictionary<string, hlxgl> dictionary = ivzsw.zqvtn;
				Dictionary<string, hlxgl>.Enumerator enumerator = dictionary.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<string, hlxgl> keyValuePair = enumerator.Current;
						this.gyfzy.dwysp(iynlj.alhad(" {0} - {1}", keyValuePair.Key.PadRight(4), keyValuePair.Value.cwiuq));
					}
				}
				finally
				{
					enumerator.Dispose();
				}
				this.gyfzy.dwysp("214 End.");
				await this.lzgca(this.gyfzy).ConfigureAwait(false);
			}
			else
			{
				bbqsl siteCommand = new bbqsl(arguments, true);
				if (siteCommand.zuhwo)
				{
					await this.xzksm("502 SITE command '{0}' not implemented.", siteCommand.okuae).ConfigureAwait(false);
					return;
				}
				await this.gsklq("214 '{0}' - {1}", siteCommand.okuae, siteCommand.hdbzm).ConfigureAwait(false);
			}
		}

		private async Task ProcessPswdCommand(string arguments)
		{
			// PSWD only works once a user is logged in.
			if (!this.vlqht.mzrtm)
			{
				await this.jtmhu(mgyyf).ConfigureAwait(false);
				return;
			}
			// The split is on single spaces and exactly two parts are required. Passwords
			// containing spaces, or a double space between them, get a 501.
			string[] array = arguments.Split(new char[] { ' ' });
			if (array.Length != 2)
			{
				await this.jtmhu("501 Invalid arguments. Usage: PSWD <SP> <old_password> <SP> <new_password>").ConfigureAwait(false);
				return;
			}
			string message;
			if (this.stbdw.oavhg(this.dyydj, this.vlqht.mbung, array[0], array[1], out message))
			{
				// A message returned by the password handler takes precedence over the default
				// text, for both success (200) and failure (550).
				message = (message ?? iynlj.lhuii("Password changed for '{0}'.", this.vlqht.mbung));
				await this.irocd("200", message).ConfigureAwait(false);
				return;
			}
			message = (message ?? iynlj.lhuii("Cannot change password for '{0}'.", this.vlqht.mbung));
			await this.irocd("550", message).ConfigureAwait(false);
		}

		private async Task ProcessClntCommand(string clientName)
		{
			// An empty CLNT argument keeps the previous client name but still gets 200.
			if (clientName.Length > 0)
			{
				this.dunsx = clientName;
			}
			await this.jtmhu("200 CLNT OK.").ConfigureAwait(false);
		}

		private async Task ProcessCsidCommand(string clientInfo)
		{
			// CSID stores the client name before the login check, so it is recorded even when the
			// reply is a not-logged-in error.
			string trimmedInfo = clientInfo.Trim();
			if (trimmedInfo.Length > 0)
			{
				this.dunsx = trimmedInfo;
			}
			if (!this.vlqht.mzrtm)
			{
				await this.jtmhu(mgyyf).ConfigureAwait(false);
				return;
			}
			int xouhg = hcvdn.ocrwf().xouhg;
			// CaseSensitive is reported as 1 or 0 from the logged-in user's file system settings,
			// which are assigned at login.
			await this.gsklq("200 Name=RebexFTP; Version=8.0.{0}.0; CaseSensitive={1};", xouhg, this.wjtgo.scxhy ? 1 : 0).ConfigureAwait(false);
		}

		private async Task ProcessUserCommand(string userName)
		{
			if (this.vlqht.mzrtm)
			{
				await this.jtmhu("503 Disconnect to login again.").ConfigureAwait(false);
				return;
			}
			// In Auto security mode, USER is refused until the connection has been secured.
			if (this.sakrm == FtpConnectionSecurity.Auto && !this.bcvdd.zoxok)
			{
				await this.jtmhu(vkxwo).ConfigureAwait(false);
				return;
			}
			if (string.IsNullOrEmpty(userName))
			{
				await this.jtmhu("501 User name not specified.").ConfigureAwait(false);
				return;
			}
			bool succeeded = false;
			try
			{
				ServerUser user;
				string message;
				if (!this.stbdw.xyjli(this.dyydj, userName, out user, out message))
				{
					message = (message ?? "Authentication rejected");
					await this.irocd("530", message).ConfigureAwait(false);
				}
				else
				{
					// A non-null user means the authenticator accepted the name alone, so login
					// completes with 230. A null user means a password is still required, and the
					// reply is 331.
					if (user != null)
					{
						this.vlqht.gnvnk(user);
						this.hzett = this.stbdw.oolzj(this.dyydj, user);
						this.dgjcy = this.stbdw.ffftd(this.dyydj, user, this.hzett);
						this.wjtgo = this.dgjcy.itozz();
						this.aoxpg = this.hzett.wixmj();
						message = (message ?? iynlj.lhuii("User '{0}' logged in.", userName));
						await this.irocd("230", message).ConfigureAwait(false);
					}
					else
					{
						this.vlqht.nnjkf(userName);
						message = (message ?? iynlj.lhuii("Password required for '{0}'.", userName));
						await this.irocd("331", message).ConfigureAwait(false);
					}
					succeeded = true;
				}
			}
			finally
			{
				if (succeeded)
				{
					// After a successful USER, the session waits for a password if only the name
					// was accepted; otherwise it is logged in.
					this.ouqun((this.vlqht.vxfeq == doaxb.wouoq) ? FtpState.PasswordRequired : FtpState.UserLoggedIn);
				}
				else
				{
					this.vlqht.pzmsh();
					this.ouqun(FtpState.Running);
				}
			}
		}

		private async Task ProcessPassCommand(string password)
		{
			if (this.vlqht.mzrtm)
			{
				await this.jtmhu("503 Disconnect to login again.").ConfigureAwait(false);
				return;
			}
			// PASS is accepted only directly after a USER that asked for a password.
			if (this.vlqht.vxfeq != doaxb.wouoq)
			{
				await this.jtmhu("503 Login with 'USER' first.").ConfigureAwait(false);
				return;
			}
			bool succeeded = false;
			try
			{
				string text;
				ServerUser serverUser = this.stbdw.vwcma(this.dyydj, this.vlqht.mbung, password, out text);
				if (serverUser == null)
				{
					text = (text ?? "Authentication rejected");
					await this.irocd("530", text).ConfigureAwait(false);
				}
				else
				{
					this.hzett = this.stbdw.oolzj(this.dyydj, serverUser);
					this.dgjcy = this.stbdw.ffftd(this.dyydj, serverUser, this.hzett);
					this.wjtgo = this.dgjcy.itozz();
					this.aoxpg = this.hzett.wixmj();
					text = (text ?? iynlj.lhuii("User '{0}' logged in.", this.vlqht.mbung));
					FileServerUser fileServerUser = serverUser as FileServerUser;
					if (fileServerUser != null)
					{
						Func<string, Task<bool?>> func = fileServerUser.jrscn();
						// If a code validator is present, the login is held as a pending challenge
						// instead of completing. The "230" text is stored and sent only after the
						// code is accepted.
						if (func != null)
						{
							this.vlqht.qlbul(serverUser, func, text, fileServerUser.cewid<string>("rejectionMessage") ?? "Code rejected.");
							string text2 = fileServerUser.cewid<string>("instruction");
							string text3 = fileServerUser.cewid<string>("prompt");
							string text4 = fileServerUser.cewid<string>("name");
							List<string> list = new List<string>(3);
							if (!string.IsNullOrEmpty(text4))
							{
								list.Add("Server name: " + text4);
							}
							if (!string.IsNullOrEmpty(text2))
							{
								list.Add(text2);
							}
							if (!string.IsNullOrEmpty(text3))
							{
								list.Add(text3);
							}
							// When no name, instruction or prompt is configured, "Enter code:" is
							// used so the 332 reply always has a final line.
							if (list.Count == 0)
							{
								list.Add("Enter code:");
							}
							this.gyfzy.ghazo();
							// The first line gets "332-", middle lines get a leading space, and
							// the last line gets "332 ". With a single line, only "332 <line>" is
							// sent.
							for (int i = 0; i < list.Count - 1; i++)
							{
								if (i == 0)
								{
									this.gyfzy.dwysp("332-" + list[i]);
								}
								else
								{
									this.gyfzy.dwysp(" " + list[i]);
								}
							}
							this.gyfzy.dwysp("332 " + list[list.Count - 1]);
						}
					}
					if (this.vlqht.vxfeq == doaxb.dizph)
					{
						await this.lzgca(this.gyfzy).ConfigureAwait(false);
					}
					else
					{
						this.vlqht.gnvnk(serverUser);
						await this.irocd("230", text).ConfigureAwait(false);
					}
					succeeded = true;
				}
			}
			finally
			{
				if (succeeded)
				{
					this.ouqun((this.vlqht.vxfeq == doaxb.dizph) ? FtpState.PostLoginChallenge : FtpState.UserLoggedIn);
				}
				else
				{
					this.vlqht.pzmsh();
					this.ouqun(FtpState.Running);
				}
			}
		}
	}
}

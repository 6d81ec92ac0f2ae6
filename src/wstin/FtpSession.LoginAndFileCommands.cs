/*
 * Handles FTP control commands for one session: SITE and its help, password change, client naming,
 * the USER/PASS login sequence, and single-item file commands such as SIZE, DELE, MLST and MDTM.
 * The login handlers move the shared login tracker through its steps. Once a user is accepted,
 * they set the user context, file system, path semantics and current directory, which the file
 * commands then use to resolve paths. Multi-line replies are built in the shared outputMessage
 * buffer, which is cleared before each use. The finally blocks in USER and PASS set the session
 * state from the resulting login step, or reset the login when the command did not succeed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.IO;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class FtpSession : IServerSession, IDisposable, IChannelInfo, IOutgoingChannel
	{
		/// <summary>
		/// An empty argument or HELP goes to the help list. Any other text is parsed as a SITE
		/// sub-command, and an unknown verb gets 502 instead of being run.
		/// </summary>
		internal async Task SiteAsync(string arguments)
		{
			if (!string.IsNullOrEmpty(arguments) && !StringUtil.EqualsIgnoreCase(arguments, "HELP"))
			{
				FtpCommand siteCommand = new FtpCommand(arguments, true);
				if (siteCommand.IsUnknown)
				{
					await this.SendReplyAsync("502 SITE command '{0}' not implemented.", siteCommand.Verb).ConfigureAwait(false);
					return;
				}
				// A known sub-command is run with this session passed in.
				await siteCommand.RunAsync(this).ConfigureAwait(false);
			}
			else
			{
				// Both forms list the SITE commands, so the help handler gets no argument.
				await this.SiteHelpAsync(string.Empty).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// With no argument, lists each SITE command and its help text as one 214 multi-line reply.
		/// With an argument, answers for that single command.
		/// </summary>
		internal async Task SiteHelpAsync(string arguments)
		{
			if (string.IsNullOrEmpty(arguments))
			{
				this.outputMessage.Clear();
				this.outputMessage.Add("214-Supported SITE commands:");
				foreach (KeyValuePair<string, FtpCommandDefinition> keyValuePair in FtpCommandTable.SiteCommands)
				{
					// Keys are padded to four characters so the help texts line up, so a key "AB"
					// becomes "AB  " and the line reads " AB   - text". Longer keys are not cut.
					this.outputMessage.Add(StringUtil.Format(" {0} - {1}", keyValuePair.Key.PadRight(4), keyValuePair.Value.HelpText));
				}
				this.outputMessage.Add("214 End.");
				await this.SendResponseAsync(this.outputMessage).ConfigureAwait(false);
			}
			else
			{
				// Parsed the same way as in SiteAsync, so an unknown verb gets the same 502 reply
				// there and here.
				FtpCommand siteCommand = new FtpCommand(arguments, true);
				if (siteCommand.IsUnknown)
				{
					await this.SendReplyAsync("502 SITE command '{0}' not implemented.", siteCommand.Verb).ConfigureAwait(false);
					return;
				}
				await this.SendReplyAsync("214 '{0}' - {1}", siteCommand.Verb, siteCommand.HelpText).ConfigureAwait(false);
			}
		}

		internal async Task SitePswdAsync(string arguments)
		{
			if (!this.login.IsLoggedIn)
			{
				await this.SendResponseAsync(NotLoggedInReply).ConfigureAwait(false);
				return;
			}
			// The split is on single spaces, so exactly one space must separate the two passwords.
			// For example, "old  new" with two spaces splits into three parts and gets 501, as
			// does a password containing a space.
			string[] passwords = arguments.Split(' ');
			if (passwords.Length != 2)
			{
				await this.SendResponseAsync("501 Invalid arguments. Usage: PSWD <SP> <old_password> <SP> <new_password>").ConfigureAwait(false);
				return;
			}
			string message;
			// The host decides the change and may supply its own message. A null message falls
			// back to the default text for the 200 or 550 reply.
			if (this.host.ChangePassword(this.serverSession, this.login.UserName, passwords[0], passwords[1], out message))
			{
				message = message ?? StringUtil.Format("Password changed for '{0}'.", this.login.UserName);
				await this.SendResponseAsync("200", message).ConfigureAwait(false);
				return;
			}
			message = message ?? StringUtil.Format("Cannot change password for '{0}'.", this.login.UserName);
			await this.SendResponseAsync("550", message).ConfigureAwait(false);
		}

		internal async Task ClntAsync(string clientName)
		{
			// An empty name keeps the previous ClientName, but the reply is still 200.
			if (clientName.Length > 0)
			{
				this.ClientName = clientName;
			}
			await this.SendResponseAsync("200 CLNT OK.").ConfigureAwait(false);
		}

		internal async Task CsidAsync(string clientInfo)
		{
			// Unlike CLNT, the text is trimmed first. The name is stored even before login,
			// although the reply is then the not-logged-in one.
			string trimmedInfo = clientInfo.Trim();
			if (trimmedInfo.Length > 0)
			{
				this.ClientName = trimmedInfo;
			}
			if (!this.login.IsLoggedIn)
			{
				await this.SendResponseAsync(NotLoggedInReply).ConfigureAwait(false);
				return;
			}
			// The reply carries the current build number and whether paths compare
			// case-sensitively, as 1 or 0. The path semantics come from the file system set up at
			// login, which the check above guarantees.
			int buildNumber = BuildVersion.GetCurrent().BuildNumber;
			await this.SendReplyAsync("200 Name=RebexFTP; Version=8.0.{0}.0; CaseSensitive={1};", buildNumber, this.pathSemantics.IsCaseSensitive ? 1 : 0).ConfigureAwait(false);
		}

		internal async Task UserAsync(string userName)
		{
			// A session that has already logged in cannot start a new login with USER.
			if (this.login.IsLoggedIn)
			{
				await this.SendResponseAsync("503 Disconnect to login again.").ConfigureAwait(false);
				return;
			}
			// When control protection is required, USER is refused until the connection has been
			// secured.
			if (this.controlProtection == FtpProtection.Required && !this.controlChannel.IsSecure)
			{
				await this.SendResponseAsync(ExpectedAuthReply).ConfigureAwait(false);
				return;
			}
			if (string.IsNullOrEmpty(userName))
			{
				await this.SendResponseAsync("501 User name not specified.").ConfigureAwait(false);
				return;
			}
			// succeeded stays false when the host rejects the user or any step throws. The finally
			// block then resets the login and returns the state to Running.
			bool succeeded = false;
			try
			{
				ServerUser user;
				string message;
				if (!this.host.AcceptUser(this.serverSession, userName, out user, out message))
				{
					message = message ?? "Authentication rejected";
					await this.SendResponseAsync("530", message).ConfigureAwait(false);
				}
				else
				{
					// A non-null user means the host accepted without a password, so login
					// completes here. Context, file system, path semantics and home directory are
					// set in this order because each later step uses an earlier result.
					if (user != null)
					{
						this.login.LogIn(user);
						this.userContext = this.host.CreateUserContext(this.serverSession, user);
						this.fileSystem = this.host.GetFileSystem(this.serverSession, user, this.userContext);
						this.pathSemantics = this.fileSystem.GetPathSemantics();
						this.currentDirectory = this.userContext.GetHomePath();
						message = message ?? StringUtil.Format("User '{0}' logged in.", userName);
						await this.SendResponseAsync("230", message).ConfigureAwait(false);
					}
					else
					{
						// Otherwise the name is kept, and only PASS can continue the login.
						this.login.ExpectPassword(userName);
						message = message ?? StringUtil.Format("Password required for '{0}'.", userName);
						await this.SendResponseAsync("331", message).ConfigureAwait(false);
					}
					succeeded = true;
				}
			}
			finally
			{
				if (succeeded)
				{
					// PasswordExpected maps to PasswordRequired; any other step after success maps
					// to UserLoggedIn.
					this.TrySetState((this.login.Step == LoginStep.PasswordExpected) ? FtpState.PasswordRequired : FtpState.UserLoggedIn);
				}
				else
				{
					this.login.Reset();
					this.TrySetState(FtpState.Running);
				}
			}
		}

		internal async Task PassAsync(string password)
		{
			if (this.login.IsLoggedIn)
			{
				await this.SendResponseAsync("503 Disconnect to login again.").ConfigureAwait(false);
				return;
			}
			// PASS is accepted only while the login waits for a password, that is after a USER
			// that answered 331.
			if (this.login.Step != LoginStep.PasswordExpected)
			{
				await this.SendResponseAsync("503 Login with 'USER' first.").ConfigureAwait(false);
				return;
			}
			bool succeeded = false;
			try
			{
				string message;
				// A null user means the host rejected the password.
				ServerUser serverUser = this.host.Authenticate(this.serverSession, this.login.UserName, password, out message);
				if (serverUser == null)
				{
					message = message ?? "Authentication rejected";
					await this.SendResponseAsync("530", message).ConfigureAwait(false);
				}
				else
				{
					// The context and file system are set up here even when a code step follows
					// and the login is not yet complete.
					this.userContext = this.host.CreateUserContext(this.serverSession, serverUser);
					this.fileSystem = this.host.GetFileSystem(this.serverSession, serverUser, this.userContext);
					this.pathSemantics = this.fileSystem.GetPathSemantics();
					this.currentDirectory = this.userContext.GetHomePath();
					message = message ?? StringUtil.Format("User '{0}' logged in.", this.login.UserName);
					FileServerUser fileServerUser = serverUser as FileServerUser;
					if (fileServerUser != null)
					{
						// A file server user with a code check moves the login to the code step
						// instead of finishing it. The login-success message and the rejection
						// text, which defaults to "Code rejected.", are stored with that step.
						Func<string, Task<bool?>> codeValidator = fileServerUser.GetCodeCheck();
						if (codeValidator != null)
						{
							this.login.ExpectCode(serverUser, codeValidator, message, fileServerUser.GetCustomText<string>("rejectionMessage") ?? "Code rejected.");
							string instruction = fileServerUser.GetCustomText<string>("instruction");
							string prompt = fileServerUser.GetCustomText<string>("prompt");
							string serverName = fileServerUser.GetCustomText<string>("name");
							// Up to three optional lines are collected in this order: server name,
							// instruction, prompt. When none are set, the default "Enter code:" is
							// used.
							List<string> lines = new List<string>(3);
							if (!string.IsNullOrEmpty(serverName))
							{
								lines.Add("Server name: " + serverName);
							}
							if (!string.IsNullOrEmpty(instruction))
							{
								lines.Add(instruction);
							}
							if (!string.IsNullOrEmpty(prompt))
							{
								lines.Add(prompt);
							}
							if (lines.Count == 0)
							{
								lines.Add("Enter code:");
							}
							this.outputMessage.Clear();
							// The lines form one 332 multi-line reply: the first line gets "332-",
							// middle lines get a leading space, and the last gets "332 ". Three
							// lines become "332-Server name: X", " instruction", "332 prompt". A
							// single line gives only "332 Enter code:".
							for (int i = 0; i < lines.Count - 1; i++)
							{
								if (i == 0)
								{
									this.outputMessage.Add("332-" + lines[i]);
								}
								else
								{
									this.outputMessage.Add(" " + lines[i]);
								}
							}
							this.outputMessage.Add("332 " + lines[lines.Count - 1]);
						}
					}
					// When the code step was entered, the prepared 332 reply is sent and the user
					// is not yet logged in. Otherwise login completes with 230.
					if (this.login.Step == LoginStep.CodeExpected)
					{
						await this.SendResponseAsync(this.outputMessage).ConfigureAwait(false);
					}
					else
					{
						this.login.LogIn(serverUser);
						await this.SendResponseAsync("230", message).ConfigureAwait(false);
					}
					succeeded = true;
				}
			}
			finally
			{
				if (succeeded)
				{
					// CodeExpected maps to PostLoginChallenge; otherwise the user is fully logged
					// in.
					this.TrySetState((this.login.Step == LoginStep.CodeExpected) ? FtpState.PostLoginChallenge : FtpState.UserLoggedIn);
				}
				else
				{
					this.login.Reset();
					this.TrySetState(FtpState.Running);
				}
			}
		}

		internal async Task SizeAsync(string path)
		{
			// Only files have a length to report; a folder or a missing item gets 550.
			string fullPath = this.ResolvePath(this.currentDirectory, path);
			ItemInfo item = this.fileSystem.GetItemInfo(fullPath);
			if (item != null && item.Type == ItemType.File)
			{
				// The reported length does not depend on the current TYPE setting.
				await this.SendReplyAsync("213 {0}", item.Length).ConfigureAwait(false);
			}
			else
			{
				await this.SendResponseAsync("550 No such file.").ConfigureAwait(false);
			}
		}

		internal async Task StruAsync(string argument)
		{
			// The comparison ignores case, so "f" is accepted too. No state is stored because only
			// one structure exists.
			if (!StringUtil.EqualsIgnoreCase(argument, "F"))
			{
				await this.SendResponseAsync("500 Unknown 'FILE STRUCTURE' requested. Only 'F' is supported.").ConfigureAwait(false);
			}
			else
			{
				await this.SendResponseAsync("200 'STRU' OK.").ConfigureAwait(false);
			}
		}

		internal async Task TypeAsync(string argument)
		{
			string reply = "500 Unknown 'REPRESENTATION TYPE' requested. Only 'A' and 'I' are supported.";
			// The argument is uppercased, so "a", "i" and "a n" match. "A N" is ASCII with
			// non-print format. Any other value, such as "E" or "L 8", keeps the current type and
			// gets the 500 reply set above.
			switch (argument.ToUpperInvariant())
			{
			case "A":
			case "A N":
				this.dataState.TransferType = TransferType.Ascii;
				reply = "200 'TYPE' OK.";
				break;
			case "I":
				this.dataState.TransferType = TransferType.Binary;
				reply = "200 'TYPE' OK.";
				break;
			}
			await this.SendResponseAsync(reply).ConfigureAwait(false);
		}

		internal async Task ModeAsync(string argument)
		{
			// Only stream mode is supported; any other mode leaves the current one unchanged.
			if (!StringUtil.EqualsIgnoreCase(argument, "S"))
			{
				await this.SendResponseAsync("504 Unknown 'TRANSFER MODE' requested. Only 'S' is supported.").ConfigureAwait(false);
			}
			else
			{
				this.dataState.TransferMode = TransferMode.Stream;
				await this.SendResponseAsync("200 'MODE' OK.").ConfigureAwait(false);
			}
		}

		internal async Task DeleAsync(string path)
		{
			// DELE removes files only; folders are removed with RMD.
			string fullPath = this.ResolvePath(this.currentDirectory, path);
			// A missing item and a non-file get different replies: NoSuchFileReply versus "550 Not
			// a file.".
			ItemInfo item = this.fileSystem.GetItemInfo(fullPath);
			if (item == null)
			{
				await this.SendResponseAsync(NoSuchFileReply).ConfigureAwait(false);
				return;
			}
			if (item.Type != ItemType.File)
			{
				await this.SendResponseAsync("550 Not a file.").ConfigureAwait(false);
				return;
			}
			// Deletion happens only after the type check. If DeleteFile throws, the 250 reply is
			// not sent.
			this.fileSystem.DeleteFile(fullPath);
			await this.SendResponseAsync("250 File deleted successfully.").ConfigureAwait(false);
		}

		internal async Task MlstAsync(string path)
		{
			// Without an argument MLST describes the current folder. The facts written are the
			// ones chosen by OPTS MLST.
			string fullPath = string.IsNullOrEmpty(path) ? this.currentDirectory : this.ResolvePath(this.currentDirectory, path);
			ItemInfo item = this.fileSystem.GetItemInfo(fullPath);
			if (item == null)
			{
				await this.SendResponseAsync(NoSuchFileReply).ConfigureAwait(false);
				return;
			}
			// The reply has three lines: a 250- header with the escaped full path, one fact line
			// for the item, and the closing 250.
			this.outputMessage.Clear();
			this.outputMessage.AddFormat("250-Listing {0}", FtpExtensions.EscapePath(fullPath));
			this.outputMessage.Add(FtpExtensions.ToMlstLine(item, this.dataState.RequestedFacts));
			this.outputMessage.Add("250 End.");
			await this.SendResponseAsync(this.outputMessage).ConfigureAwait(false);
		}

		/// <summary>
		/// MDTM with a path reports the modification time; MFMT, and MDTM with a timestamp before
		/// the path, set it. Times are UTC in yyyyMMddHHmmss form.
		/// </summary>
		internal async Task MdtmAsync(string argument, bool setOnly)
		{
			string timestamp = null;
			string path = argument;
			// A leading 14-digit token followed by a space is the time to set.
			int separator = argument.IndexOf(' ');
			// separator >= 14 is checked first, so the argument is at least 15 characters long
			// before its first 14 are tested. The timestamp runs up to the space, so characters
			// after the 14 digits, such as a fraction ".123", stay in it for ParseTimestamp. An
			// argument with no space gives -1 and is taken whole as the path.
			if (separator >= 14 && StringUtil.AreDigits(argument, 0, 14))
			{
				timestamp = argument.Substring(0, separator);
				path = argument.Substring(separator + 1);
			}
			// setOnly requires a timestamp. Without setOnly, a missing timestamp makes the command
			// a query.
			if (setOnly && timestamp == null)
			{
				await this.SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
				return;
			}
			string fullPath = this.ResolvePath(this.currentDirectory, path);
			ItemInfo item = this.fileSystem.GetItemInfo(fullPath);
			if (item == null)
			{
				await this.SendResponseAsync(NoSuchFileReply).ConfigureAwait(false);
				return;
			}
			if (timestamp == null)
			{
				// The stored time is converted to UTC and sent as 14 digits after 213.
				await this.SendReplyAsync("213 {0:yyyyMMddHHmmss}", item.Modified.ToUniversalTime()).ConfigureAwait(false);
				return;
			}
			DateTime modified;
			bool parsed;
			try
			{
				parsed = FtpUtil.ParseTimestamp(timestamp, out modified);
			}
			catch (ArgumentOutOfRangeException)
			{
				// Digits that name no real date or time, such as month 13.
				parsed = false;
				modified = DateTime.MinValue;
			}
			if (!parsed)
			{
				await this.SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
				return;
			}
			// Only the modification time is given; the other parts of the item stay unset.
			this.fileSystem.SetItemInfo(fullPath, new ItemInfo(item.Type, item.Name, null, null, modified, null));
			// The reply echoes the parsed time in the same 14-digit form, followed by the escaped
			// full path.
			await this.SendReplyAsync("213 Modify={0:yyyyMMddHHmmss}; {1}", modified, FtpExtensions.EscapePath(fullPath)).ConfigureAwait(false);
		}
	}
}

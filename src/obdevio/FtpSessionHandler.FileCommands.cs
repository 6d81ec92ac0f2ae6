/*
 * Runs one session's FTP file commands. Each command resolves the client path against
 * currentDirectory with pathSemantics.qrlfp, looks the item up with fileSystem.kpldq, and sends a
 * reply. restartOffset is set by REST and read by the retrieve and store paths. RNFR stores the
 * source path in iwrtz and moves the session to WaitingForRNTO. RNTO consumes that path and always
 * returns the session to Running.
 */
using System;
using System.Threading.Tasks;

namespace obdevio
{
    internal partial class FtpSessionHandler : hjjmp, IDisposable, hetrp, Rebex.Net.Protocols.Ssh.IOutgoingChannel
	{
		private async Task RestAsync(string argument)
		{
			// TryParse sets restartOffset to 0 when parsing fails, so an invalid REST argument
			// also clears any earlier offset. Negative numbers parse, but the transfer code only
			// uses offsets above zero.
			if (long.TryParse(argument.Trim(), out restartOffset))
			{
				await xheww.dgvyf(btvqs("350 Continue with data transfer."), false);
			}
			else
			{
				await xheww.dgvyf(btvqs(InvalidArgumentReply), false);
			}
		}

		private async Task RetrAsync(string path)
		{
			zgwxm stream = null;
			bool started = false;
			try
			{
				// Every early return passes through the finally block, so a failed check still
				// closes the stream (possibly null) and sends the tthlq reply.
				if (!(await xheww.jfhgr<bool>(zmlfy(false), false)))
				{
					return;
				}
				string text = pathSemantics.qrlfp(currentDirectory, path);
				kbagv item = fileSystem.kpldq(text);
				if (item == null || item.svhxq != Rebex.IO.ItemType.File)
				{
					await xheww.dgvyf(btvqs("550 No such file."), false);
					return;
				}
				stream = fileSystem.seach(text, voiix.xwedo, bvybj.usefu);
				// A zero or negative offset leaves the stream as opened. For example, REST 100
				// then RETR positions the stream with restartOffset 100.
				if (restartOffset > 0L)
				{
					stream.mwrdg(ptvum.lsikd, restartOffset);
				}
				if (!(await xheww.jfhgr<bool>(ggqox(), false)))
				{
					return;
				}
				drofv channel = await xheww.jfhgr<drofv>(lgohj(), false);
				if (channel != null)
				{
					// From here brdad owns the stream, and started = true keeps the finally block
					// from closing it.
					transferTask = brdad(channel, stream);
					started = true;
				}
			}
			finally
			{
				// This also runs when an exception escapes the try, so an opened file is not left
				// open.
				if (!started)
				{
					CloseFile(stream, started);
					await xheww.dgvyf(tthlq(), false);
				}
			}
		}

		private async Task RmdAsync(string path)
		{
			string fullPath = pathSemantics.qrlfp(currentDirectory, path);
			kbagv item = fileSystem.kpldq(fullPath);
			if (item == null || item.svhxq != Rebex.IO.ItemType.Directory)
			{
				await xheww.dgvyf(btvqs("550 No such directory."), false);
				return;
			}
			// Root is refused only after the directory is found to exist, and only for the exact
			// string "/".
			if (fullPath == "/")
			{
				await xheww.dgvyf(btvqs("550 Cannot delete root."), false);
				return;
			}
			try
			{
				fileSystem.qejwt(fullPath);
				cvrzp response = new cvrzp();
				response.pqpau("250-\"{0}\" is current directory.", new object[1]
				{
					FtpExtensions.EscapePath(currentDirectory)
				});
				response.pqpau("250 \"{0}\" removed.", new object[1]
				{
					FtpExtensions.EscapePath(fullPath)
				});
				await xheww.dgvyf(jkxbz(response, false), false);
			}
			catch (xydla ex)
			{
				cvrzp response = new cvrzp();
				response.pqpau("550-\"{0}\" is current directory.", new object[1]
				{
					FtpExtensions.EscapePath(currentDirectory)
				});
				string value = HasDirectoryEntries(fullPath) ? "550 Directory is not empty." : ("550 " + ex.Message);
				response.qxbak(value);
				await xheww.dgvyf(jkxbz(response, false), false);
			}
		}

		private async Task RnfrAsync(string path)
		{
			// RNFR is only accepted in the Running state; any other state ends with a session
			// exception.
			if (sessionState.pqugc != Rebex.Net.Servers.Ftp.FtpState.Running)
			{
				throw new FtpSessionException(zwsqb.ilcsh("Unexpected session state '{0}'.", sessionState), true);
			}
			string fullPath = pathSemantics.qrlfp(currentDirectory, path);
			kbagv item = fileSystem.kpldq(fullPath);
			// Only an existing file can be a rename source, so directories get "550 No such
			// file.".
			if (item != null && item.svhxq == Rebex.IO.ItemType.File)
			{
				iwrtz = fullPath;
				await xheww.dgvyf(btvqs("350 Continue with 'RNTO'."), false);
				TrySetState(Rebex.Net.Servers.Ftp.FtpState.WaitingForRNTO);
			}
			else
			{
				await xheww.dgvyf(btvqs("550 No such file."), false);
			}
		}

		private async Task RntoAsync(string path)
		{
			if (iwrtz == null)
			{
				await xheww.dgvyf(btvqs(ExpectedRnfrReply), false);
			}
			else
			{
				if (sessionState.pqugc != Rebex.Net.Servers.Ftp.FtpState.WaitingForRNTO)
				{
					// The pending source is cleared before throwing, so a later RNTO cannot reuse
					// it.
					iwrtz = null;
					throw new FtpSessionException(zwsqb.ilcsh("Unexpected session state '{0}'.", sessionState), true);
				}
				try
				{
					string text = pathSemantics.qrlfp(currentDirectory, path);
					// The rename only happens when nothing exists at the target; otherwise the
					// reply is 553 and nothing is moved.
					if (fileSystem.kpldq(text) == null)
					{
						fileSystem.ipwdt(iwrtz, text);
						await xheww.dgvyf(btvqs("250 Item renamed successfully."), false);
					}
					else
					{
						await xheww.dgvyf(btvqs("553 Target file already exists."), false);
					}
				}
				finally
				{
					// Runs even if ipwdt throws, so each RNTO attempt consumes the RNFR and
					// restores Running.
					iwrtz = null;
					TrySetState(Rebex.Net.Servers.Ftp.FtpState.Running);
				}
			}
		}

		private async Task SiteAsync(string argument)
		{
			string text = argument?.Trim();
			if (zwsqb.yutwd(argument) || FtpExtensions.EqualsIgnoreCase(argument, "HELP"))
			{
				outputMessage.odrft();
				outputMessage.qxbak("214-Supported SITE commands:");
				outputMessage.qxbak(" HELP");
				outputMessage.qxbak("214 End.");
				await xheww.dgvyf(jkxbz(outputMessage, false), false);
			}
			else
			{
				// This branch is only reached with a non-empty argument, so text is not null here.
				await xheww.dgvyf(SendReplyAsync("502 '{0}' command not implemented.", text.ToUpperInvariant()), false);
			}
		}

		private async Task SizeAsync(string path)
		{
			string text = pathSemantics.qrlfp(currentDirectory, path);
			kbagv item = fileSystem.kpldq(text);
			if (item != null && item.svhxq == Rebex.IO.ItemType.File)
			{
				await xheww.dgvyf(SendReplyAsync("213 {0}", new object[1]
				{
					item.sjxeh
				}), false);
			}
			else
			{
				await xheww.dgvyf(btvqs("550 No such file."), false);
			}
		}

		private async Task StorAsync(bool append, string command, string path)
		{
			zgwxm stream = null;
			bool started = false;
			try
			{
				if (!(await xheww.jfhgr<bool>(zmlfy(false), false)))
				{
					return;
				}
				// A positive restart offset combined with append is rejected with 501 before any
				// file is opened.
				if (restartOffset > 0L && append)
				{
					await xheww.dgvyf(SendReplyAsync("501 Command '{0}' not allowed with 'REST'.", command), false);
					return;
				}
				string text = pathSemantics.qrlfp(currentDirectory, path);
				kbagv item = fileSystem.kpldq(text);
				if (item != null && item.svhxq == Rebex.IO.ItemType.Directory)
				{
					cvrzp response = new cvrzp();
					response.pqpau("550-Cannot store \"{0}\" file.", new object[1]
					{
						FtpExtensions.EscapePath(path)
					});
					response.pqpau("550 Directory \"{0}\" already exists.", new object[1]
					{
						FtpExtensions.EscapePath(item.azmtj)
					});
					await xheww.dgvyf(jkxbz(response, false), false);
					return;
				}
				// Append and restart open with frcnv and plain stores with gnsis. For example,
				// REST 500 then a plain store opens with frcnv and positions at 500, while an
				// append positions with duqtt at 0.
				stream = (append ? fileSystem.seach(text, voiix.frcnv, bvybj.ajhks) : ((restartOffset > 0L) ? fileSystem.seach(text, voiix.frcnv, bvybj.ajhks) : fileSystem.seach(text, voiix.gnsis, bvybj.ajhks)));
				if (append)
				{
					stream.mwrdg(ptvum.duqtt, 0L);
				}
				else if (restartOffset > 0L)
				{
					stream.mwrdg(ptvum.lsikd, restartOffset);
				}
				if (!(await xheww.jfhgr<bool>(ggqox(), false)))
				{
					return;
				}
				drofv channel = await xheww.jfhgr<drofv>(lgohj(), false);
				if (channel != null)
				{
					transferTask = ymogd(channel, stream);
					started = true;
				}
			}
			finally
			{
				if (!started)
				{
					CloseFile(stream, started);
					await xheww.dgvyf(tthlq(), false);
				}
			}
		}

		private async Task StruAsync(string argument)
		{
			// The comparison ignores case, so "f" is accepted as well as "F".
			if (!FtpExtensions.EqualsIgnoreCase(argument, "F"))
			{
				await xheww.dgvyf(btvqs("500 Unknown 'FILE STRUCTURE' requested. Only 'F' is supported."), false);
			}
			else
			{
				await xheww.dgvyf(btvqs("200 'STRU' OK."), false);
			}
		}
	}
}

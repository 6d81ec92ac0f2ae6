using System;
using System.Diagnostics;
using Rebex;
using Rebex.IO;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class FtpSession : bphfd, vdacx, fffhi, IDisposable
	{
		private struct AcctStateMachine : iddvb
		{
			public int nowmh;

			public jbwfi vfqun;

			public FtpSession xssle;

			public string rqofs;

			private qwjyg ndora;

			private fznqr<bool?> gbwil;

			private bool jxuui;

			/// <summary>
			/// Resume-or-start step for account login. State -1 runs the command from the top; 0
			/// and 1 resume after a 501 reply, 2 after the account check, 3 after the 230 reply and
			/// 4 after the 530 reply. -2 marks completion.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					// States 0 and 1 only finish a pending 501 reply; nothing else runs, so the
					// session state stays as it was.
					if (nowmh == 0 || nowmh == 1)
					{
						qwjyg awaiter = ndora;
						ndora = default(qwjyg);
						nowmh = -1;
						awaiter.dykzz();
					}
					else if (nowmh < 0 && xssle.login.mzrtm)
					{
						// A session that is already logged in is refused with 501 rather than
						// logged in a second time.
						qwjyg awaiter = brumx.hcsrp(xssle.SendResponseAsync("501 Disconnect first to re-login."), false);
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							nowmh = 0;
							ndora = awaiter;
							vfqun.acqnx(ref awaiter, ref this);
							return;
						}
						awaiter.dykzz();
					}
					else if (nowmh < 0 && xssle.login.vxfeq != doaxb.dizph)
					{
						// An account is accepted only in the one waiting state the check names;
						// any other state gets 501 asking for the user name first.
						qwjyg awaiter = brumx.hcsrp(xssle.SendResponseAsync("501 Unable to accept 'ACCT' in the current state. Send 'USER' first."), false);
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							nowmh = 1;
							ndora = awaiter;
							vfqun.acqnx(ref awaiter, ref this);
							return;
						}
						awaiter.dykzz();
					}
					else
					{
						if (nowmh < 0)
						{
							// The logged-in flag starts false on first entry only. When resuming,
							// it must keep its value so the finally block below knows whether to
							// undo the login.
							jxuui = false;
						}
						try
						{
							if (nowmh == 3 || nowmh == 4)
							{
								// The state number records which reply was pending: 3 follows a
								// successful login, 4 a refusal. The flag is set only after the
								// 230 reply has been sent.
								bool loggedIn = nowmh == 3;
								qwjyg awaiter = ndora;
								ndora = default(qwjyg);
								nowmh = -1;
								awaiter.dykzz();
								if (loggedIn)
								{
									jxuui = true;
								}
							}
							else
							{
								fznqr<bool?> checkAwaiter;
								if (nowmh == 2)
								{
									checkAwaiter = gbwil;
									gbwil = default(fznqr<bool?>);
									nowmh = -1;
								}
								else
								{
									checkAwaiter = brumx.qkqeb<bool?>(xssle.login.nqytq(rqofs), false);
									checkAwaiter = checkAwaiter.bcmfr();
									if (!checkAwaiter.wdcgj)
									{
										nowmh = 2;
										gbwil = checkAwaiter;
										vfqun.acqnx(ref checkAwaiter, ref this);
										return;
									}
								}
								// A null or false result counts as failure, so only an explicit
								// true logs the user in.
								if (checkAwaiter.dczig() == true)
								{
									// The login is completed before 230 is sent. If sending
									// throws, the flag is still false and the finally block runs
									// the undo step.
									xssle.login.mfrfg();
									qwjyg awaiter = brumx.hcsrp(xssle.SendResponseAsync("230", xssle.login.wesgu), false);
									awaiter = awaiter.zdpmc();
									if (!awaiter.cxqrl)
									{
										nowmh = 3;
										ndora = awaiter;
										vfqun.acqnx(ref awaiter, ref this);
										return;
									}
									awaiter.dykzz();
									jxuui = true;
								}
								else
								{
									qwjyg awaiter = brumx.hcsrp(xssle.SendResponseAsync("530", xssle.login.sbtod), false);
									awaiter = awaiter.zdpmc();
									if (!awaiter.cxqrl)
									{
										nowmh = 4;
										ndora = awaiter;
										vfqun.acqnx(ref awaiter, ref this);
										return;
									}
									awaiter.dykzz();
								}
							}
						}
						finally
						{
							// This runs only when the step is not suspended, since a suspended
							// step leaves a non-negative state. On both success and failure the
							// session returns to Running, and the login is undone unless 230 went
							// out.
							if (nowmh < 0)
							{
								if (!jxuui)
								{
									xssle.login.pzmsh();
								}
								xssle.TrySetState(FtpState.Running);
							}
						}
					}
				}
				catch (Exception ex)
				{
					nowmh = -2;
					vfqun.pnvgz(ex);
					return;
				}
				nowmh = -2;
				vfqun.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				vfqun.svdng(stateMachine);
			}
		}

		private struct SystStateMachine : iddvb
		{
			public int zmbiw;

			public jbwfi ktblk;

			public FtpSession xudsg;

			private qwjyg ijpht;

			/// <summary>
			/// SYST reply. State 0 or 1 means a reply was already pending and is only finished
			/// here.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (zmbiw == 0 || zmbiw == 1)
					{
						awaiter = ijpht;
						ijpht = default(qwjyg);
						zmbiw = -1;
					}
					else
					{
						string systemType = xudsg.settings.ShellSystemType;
						int replyState;
						// With no system type configured, the reply falls back to the fixed UNIX
						// L8 string.
						if (string.IsNullOrEmpty(systemType))
						{
							awaiter = brumx.hcsrp(xudsg.SendResponseAsync("215 UNIX Type: L8"), false);
							replyState = 0;
						}
						else
						{
							awaiter = brumx.hcsrp(xudsg.SendReplyAsync("215 {0}", systemType), false);
							replyState = 1;
						}
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							zmbiw = replyState;
							ijpht = awaiter;
							ktblk.acqnx(ref awaiter, ref this);
							return;
						}
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					zmbiw = -2;
					ktblk.pnvgz(ex);
					return;
				}
				zmbiw = -2;
				ktblk.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				ktblk.svdng(stateMachine);
			}
		}

		private struct OptsStateMachine : iddvb
		{
			public int dretl;

			public jbwfi smxsg;

			public string pfggq;

			public FtpSession cvnuc;

			private qwjyg atbar;

			/// <summary>
			/// OPTS handler. Any non-negative state resumes a pending reply. The option name is
			/// upper-cased, and text after the first space is its argument, for example "utf8 on"
			/// becomes option "UTF8" with argument "on".
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (dretl >= 0)
					{
						awaiter = atbar;
						atbar = default(qwjyg);
						dretl = -1;
					}
					else
					{
						int index = pfggq.IndexOf(' ');
						string option;
						string argument;
						if (index >= 0)
						{
							option = pfggq.Substring(0, index).ToUpperInvariant();
							argument = pfggq.Substring(index + 1);
						}
						else
						{
							option = pfggq.ToUpperInvariant();
							argument = "";
						}
						int replyState;
						switch (option)
						{
							case "UTF8":
							case "UTF-8":
								// An empty argument counts the same as ON.
								if (iynlj.ergyh(argument, "ON") || argument == "")
								{
									cvnuc.commandReader.kjcvt = cvnuc.responseWriter.kprch = EncodingTools.UTF8;
									awaiter = brumx.hcsrp(cvnuc.SendResponseAsync("200 Enabled UTF-8 encoding."), false);
									replyState = 0;
								}
								else if (iynlj.ergyh(argument, "OFF"))
								{
									// OFF restores the configured server encoding. If that
									// encoding is itself UTF-8, the reply is 202 and UTF-8 stays
									// in effect.
									cvnuc.commandReader.kjcvt = cvnuc.responseWriter.kprch = cvnuc.settings.FtpEncoding;
									if (EncodingTools.IsUtf8(cvnuc.commandReader.kjcvt))
									{
										awaiter = brumx.hcsrp(cvnuc.SendResponseAsync("202 Cannot disable UTF-8 encoding."), false);
										replyState = 1;
									}
									else
									{
										awaiter = brumx.hcsrp(cvnuc.SendResponseAsync("200 Disabled UTF-8 encoding."), false);
										replyState = 2;
									}
								}
								else
								{
									awaiter = brumx.hcsrp(cvnuc.SendReplyAsync("501 Invalid options for '{0}'.", option), false);
									replyState = 3;
								}
								break;
							case "MLST":
								// The reply echoes the option set as it stands after parsing, not
								// the raw argument.
								cvnuc.dataState.whlya = iuyzx.pnogi(argument);
								awaiter = brumx.hcsrp(cvnuc.SendReplyAsync("200 {0}", iuyzx.krrfc(cvnuc.dataState.whlya)), false);
								replyState = 4;
								break;
							default:
								// An empty option name, such as from "OPTS" with nothing after it
								// or text starting with a space, gets 501 instead of "not
								// implemented".
								if (option.Length == 0)
								{
									awaiter = brumx.hcsrp(cvnuc.SendResponseAsync("501 Invalid number of arguments."), false);
									replyState = 5;
								}
								else
								{
									awaiter = brumx.hcsrp(cvnuc.SendReplyAsync("500 'OPTS {0}' not implemented.", option), false);
									replyState = 6;
								}
								break;
						}
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							dretl = replyState;
							atbar = awaiter;
							smxsg.acqnx(ref awaiter, ref this);
							return;
						}
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					dretl = -2;
					smxsg.pnvgz(ex);
					return;
				}
				dretl = -2;
				smxsg.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				smxsg.svdng(stateMachine);
			}
		}

		private struct CdupStateMachine : iddvb
		{
			public int ahsnp;

			public jbwfi obhox;

			public FtpSession ewfbu;

			private qwjyg bpajf;

			/// <summary>
			/// Changes to the parent folder. The state starts non-zero, 0 means the reply is
			/// pending, and nothing here checks that a parent exists.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (ahsnp != 0)
					{
						ewfbu.currentDirectory = ewfbu.pathSemantics.yrvid(ewfbu.currentDirectory, "..");
						awaiter = brumx.hcsrp(ewfbu.SendReplyAsync("250 Directory changed to \"{0}\".", jlqah.fefgz(ewfbu.currentDirectory)), false);
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							ahsnp = 0;
							bpajf = awaiter;
							obhox.acqnx(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = bpajf;
						bpajf = default(qwjyg);
						ahsnp = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					ahsnp = -2;
					obhox.pnvgz(ex);
					return;
				}
				ahsnp = -2;
				obhox.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				obhox.svdng(stateMachine);
			}
		}

		private struct CwdStateMachine : iddvb
		{
			public int ejipd;

			public jbwfi ihnou;

			public FtpSession vldjh;

			public string nzkmh;

			private qwjyg fdfxq;

			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (ejipd == 0 || ejipd == 1)
					{
						awaiter = fdfxq;
						fdfxq = default(qwjyg);
						ejipd = -1;
					}
					else
					{
						// The target is resolved against the current folder. The current folder
						// changes only when the target exists and is a directory, so a missing
						// path or a file gets 550 and leaves it unchanged.
						string path = vldjh.ResolvePath(vldjh.currentDirectory, nzkmh);
						nnzse directoryInfo = vldjh.fileSystem.ilkhh(path);
						int replyState;
						if (directoryInfo == null || directoryInfo.lvoey != ItemType.Directory)
						{
							awaiter = brumx.hcsrp(vldjh.SendResponseAsync("550 No such directory."), false);
							replyState = 1;
						}
						else
						{
							vldjh.currentDirectory = path;
							awaiter = brumx.hcsrp(vldjh.SendReplyAsync("250 Directory changed to \"{0}\".", jlqah.fefgz(path)), false);
							replyState = 0;
						}
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							ejipd = replyState;
							fdfxq = awaiter;
							ihnou.acqnx(ref awaiter, ref this);
							return;
						}
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					ejipd = -2;
					ihnou.pnvgz(ex);
					return;
				}
				ejipd = -2;
				ihnou.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				ihnou.svdng(stateMachine);
			}
		}

		private struct PwdStateMachine : iddvb
		{
			public int cuwdf;

			public jbwfi zeyre;

			public FtpSession fkekh;

			private qwjyg azqgy;

			/// <summary>
			/// PWD: reports the current folder inside quotes, formatted the same way as the
			/// folder-change replies.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (cuwdf != 0)
					{
						awaiter = brumx.hcsrp(fkekh.SendReplyAsync("257 \"{0}\" is current directory.", jlqah.fefgz(fkekh.currentDirectory)), false);
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							cuwdf = 0;
							azqgy = awaiter;
							zeyre.acqnx(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = azqgy;
						azqgy = default(qwjyg);
						cuwdf = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					cuwdf = -2;
					zeyre.pnvgz(ex);
					return;
				}
				cuwdf = -2;
				zeyre.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				zeyre.svdng(stateMachine);
			}
		}

		private struct MkdStateMachine : iddvb
		{
			public int exyrm;

			public jbwfi kcgsr;

			public FtpSession ifljv;

			public string qybhk;

			private object ovqjs;

			private int bcwhq;

			private qwjyg hxgsu;

			/// <summary>
			/// Creates a folder. State 0 resumes the 257 reply and 1 resumes the 550 reply. The
			/// error flag is reset only on first entry, so a resumed step does not lose the
			/// captured error.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (exyrm == 1)
					{
						awaiter = hxgsu;
						hxgsu = default(qwjyg);
						exyrm = -1;
						awaiter.dykzz();
					}
					else
					{
						string path = null;
						if (exyrm != 0)
						{
							path = ifljv.ResolvePath(ifljv.currentDirectory, qybhk);
							bcwhq = 0;
						}
						try
						{
							if (exyrm != 0)
							{
								ifljv.fileSystem.gqmbe(path);
								awaiter = brumx.hcsrp(ifljv.SendReplyAsync("257 \"{0}\" directory created.", jlqah.fefgz(path)), false);
								awaiter = awaiter.zdpmc();
								if (!awaiter.cxqrl)
								{
									exyrm = 0;
									hxgsu = awaiter;
									kcgsr.acqnx(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = hxgsu;
								hxgsu = default(qwjyg);
								exyrm = -1;
							}
							awaiter.dykzz();
						}
						catch (yallo error)
						{
							ovqjs = error;
							bcwhq = 1;
						}
						if (bcwhq == 1)
						{
							yallo failure = (yallo)ovqjs;
							awaiter = brumx.hcsrp(ifljv.SendReplyAsync("550 {0}", failure.Message), false);
							awaiter = awaiter.zdpmc();
							if (!awaiter.cxqrl)
							{
								exyrm = 1;
								hxgsu = awaiter;
								kcgsr.acqnx(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
						}
					}
					// The captured error is released so the finished state machine does not keep
					// it alive.
					ovqjs = null;
				}
				catch (Exception ex)
				{
					exyrm = -2;
					kcgsr.pnvgz(ex);
					return;
				}
				exyrm = -2;
				kcgsr.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				kcgsr.svdng(stateMachine);
			}
		}

		private struct RmdStateMachine : iddvb
		{
			public int isbeu;

			public jbwfi hhmza;

			public FtpSession acmfx;

			public string hbjtm;

			private string aoqhj;

			private qwjyg vvahf;

			private object jnxtc;

			private int alvet;

			/// <summary>
			/// Removes a folder. State 0 resumes the root refusal, 1 the success reply and 2 the
			/// error reply. The resolved path is computed once and kept across resumes.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (isbeu == 0 || isbeu == 2)
					{
						awaiter = vvahf;
						vvahf = default(qwjyg);
						isbeu = -1;
						awaiter.dykzz();
					}
					else
					{
						if (isbeu != 1)
						{
							aoqhj = acmfx.ResolvePath(acmfx.currentDirectory, hbjtm);
						}
						// The root is refused before the file system is asked to remove it.
						if (isbeu != 1 && aoqhj == "/")
						{
							awaiter = brumx.hcsrp(acmfx.SendResponseAsync("550 Cannot remove root directory."), false);
							awaiter = awaiter.zdpmc();
							if (!awaiter.cxqrl)
							{
								isbeu = 0;
								vvahf = awaiter;
								hhmza.acqnx(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
						}
						else
						{
							if (isbeu != 1)
							{
								alvet = 0;
							}
							try
							{
								if (isbeu != 1)
								{
									acmfx.fileSystem.uymhp(aoqhj);
									awaiter = brumx.hcsrp(acmfx.SendResponseAsync("250 Directory removed successfully."), false);
									awaiter = awaiter.zdpmc();
									if (!awaiter.cxqrl)
									{
										isbeu = 1;
										vvahf = awaiter;
										hhmza.acqnx(ref awaiter, ref this);
										return;
									}
								}
								else
								{
									awaiter = vvahf;
									vvahf = default(qwjyg);
									isbeu = -1;
								}
								awaiter.dykzz();
							}
							catch (yallo error)
							{
								jnxtc = error;
								alvet = 1;
							}
							if (alvet == 1)
							{
								yallo failure = (yallo)jnxtc;
								ughkm code = failure.rieqm;
								string reply;
								// These three error codes share one "no such directory" reply, and
								// a folder that is not empty gets its own reply. Any other error
								// passes on the library message.
								if (code == ughkm.cigkp || code == ughkm.vecqb || code == ughkm.cghsm)
								{
									reply = "550 No such directory.";
								}
								else if (code == ughkm.urmzl)
								{
									reply = "550 Directory is not empty.";
								}
								else
								{
									reply = "550 " + failure.Message;
								}
								awaiter = brumx.hcsrp(acmfx.SendResponseAsync(reply), false);
								awaiter = awaiter.zdpmc();
								if (!awaiter.cxqrl)
								{
									isbeu = 2;
									vvahf = awaiter;
									hhmza.acqnx(ref awaiter, ref this);
									return;
								}
								awaiter.dykzz();
							}
						}
					}
					jnxtc = null;
				}
				catch (Exception ex)
				{
					isbeu = -2;
					aoqhj = null;
					hhmza.pnvgz(ex);
					return;
				}
				isbeu = -2;
				aoqhj = null;
				hhmza.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				hhmza.svdng(stateMachine);
			}
		}

		private struct RnfrStateMachine : iddvb
		{
			public int rchid;

			public jbwfi vqkky;

			public FtpSession wqtuf;

			public string rccut;

			private qwjyg kovrj;

			/// <summary>
			/// First half of a rename. State 1 resumes after 350 and then switches the session to
			/// wait for the destination name; states 0 and 2 finish error replies without changing
			/// state.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (rchid == 0 || rchid == 2)
					{
						awaiter = kovrj;
						kovrj = default(qwjyg);
						rchid = -1;
						awaiter.dykzz();
					}
					else if (rchid == 1)
					{
						awaiter = kovrj;
						kovrj = default(qwjyg);
						rchid = -1;
						awaiter.dykzz();
						wqtuf.TrySetState(FtpState.WaitingForRNTO);
					}
					else
					{
						string path = wqtuf.ResolvePath(wqtuf.currentDirectory, rccut);
						nnzse directoryInfo = wqtuf.fileSystem.ilkhh(path);
						if (directoryInfo == null)
						{
							awaiter = brumx.hcsrp(wqtuf.SendResponseAsync(NoSuchFileReply), false);
							awaiter = awaiter.zdpmc();
							if (!awaiter.cxqrl)
							{
								rchid = 2;
								kovrj = awaiter;
								vqkky.acqnx(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
						}
						else if (directoryInfo.lvoey != 0 && directoryInfo.lvoey != ItemType.Directory)
						{
							awaiter = brumx.hcsrp(wqtuf.SendResponseAsync("550 Unable to rename the specified item."), false);
							awaiter = awaiter.zdpmc();
							if (!awaiter.cxqrl)
							{
								rchid = 0;
								kovrj = awaiter;
								vqkky.acqnx(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
						}
						else
						{
							// The source item and path are stored before the 350 reply, because
							// the destination step needs both.
							wqtuf.renameFromItem = directoryInfo;
							wqtuf.renameFromPath = path;
							string kind = ((directoryInfo.lvoey == ItemType.Directory) ? "Directory" : "File");
							awaiter = brumx.hcsrp(wqtuf.SendReplyAsync("350 {0} exists, ready for destination name.", kind), false);
							awaiter = awaiter.zdpmc();
							if (!awaiter.cxqrl)
							{
								rchid = 1;
								kovrj = awaiter;
								vqkky.acqnx(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
							// The session switches to waiting for the destination name only after
							// the 350 reply has been sent.
							wqtuf.TrySetState(FtpState.WaitingForRNTO);
						}
					}
				}
				catch (Exception ex)
				{
					rchid = -2;
					vqkky.pnvgz(ex);
					return;
				}
				rchid = -2;
				vqkky.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				vqkky.svdng(stateMachine);
			}
		}

		private struct RntoStateMachine : iddvb
		{
			public int lldie;

			public jbwfi gzzur;

			public FtpSession nmthq;

			public string btdud;

			private qwjyg tlgbp;

			/// <summary>
			/// Second half of a rename. It is refused unless the first half stored both the source
			/// item and its path. State 0 resumes that refusal, and 1 and 2 resume the success and
			/// 553 replies.
			/// </summary>
			void iddvb.zmets()
			{
				try
				{
					qwjyg awaiter;
					if (lldie == 0)
					{
						awaiter = tlgbp;
						tlgbp = default(qwjyg);
						lldie = -1;
						awaiter.dykzz();
					}
					else if (lldie != 1 && lldie != 2 && (nmthq.renameFromItem == null || nmthq.renameFromPath == null))
					{
						awaiter = brumx.hcsrp(nmthq.SendResponseAsync(ExpectedRnfrReply), false);
						awaiter = awaiter.zdpmc();
						if (!awaiter.cxqrl)
						{
							lldie = 0;
							tlgbp = awaiter;
							gzzur.acqnx(ref awaiter, ref this);
							return;
						}
						awaiter.dykzz();
					}
					else
					{
						try
						{
							if (lldie == 1 || lldie == 2)
							{
								awaiter = tlgbp;
								tlgbp = default(qwjyg);
								lldie = -1;
								awaiter.dykzz();
							}
							else
							{
								string path = nmthq.ResolvePath(nmthq.currentDirectory, btdud);
								// An existing target is never overwritten; it gets 553 instead.
								if (nmthq.fileSystem.ilkhh(path) == null)
								{
									nmthq.fileSystem.ucxhv(nmthq.renameFromPath, path);
									string kind = ((nmthq.renameFromItem.lvoey == ItemType.Directory) ? "Directory" : "File");
									awaiter = brumx.hcsrp(nmthq.SendReplyAsync("250 {0} renamed successfully.", kind), false);
									awaiter = awaiter.zdpmc();
									if (!awaiter.cxqrl)
									{
										lldie = 1;
										tlgbp = awaiter;
										gzzur.acqnx(ref awaiter, ref this);
										return;
									}
									awaiter.dykzz();
								}
								else
								{
									awaiter = brumx.hcsrp(nmthq.SendResponseAsync("553 Target already exists."), false);
									awaiter = awaiter.zdpmc();
									if (!awaiter.cxqrl)
									{
										lldie = 2;
										tlgbp = awaiter;
										gzzur.acqnx(ref awaiter, ref this);
										return;
									}
									awaiter.dykzz();
								}
							}
						}
						finally
						{
							// Once a destination has been tried, whether it succeeded, got 553 or
							// threw, the stored source is cleared and the session returns to
							// Running. A suspended step keeps it.
							if (lldie < 0)
							{
								nmthq.renameFromItem = null;
								nmthq.renameFromPath = null;
								nmthq.TrySetState(FtpState.Running);
							}
						}
					}
				}
				catch (Exception ex)
				{
					lldie = -2;
					gzzur.pnvgz(ex);
					return;
				}
				lldie = -2;
				gzzur.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb stateMachine)
			{
				gzzur.svdng(stateMachine);
			}
		}
	}
}

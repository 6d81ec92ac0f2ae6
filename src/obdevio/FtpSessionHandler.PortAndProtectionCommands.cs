/*
 * Handles the FTP passive-mode, active-mode, PBSZ, PROT, PWD and QUIT commands of one session,
 * each as a struct state machine whose xzibe method runs until an awaiter is not yet complete. At
 * that point it saves the awaiter and a resume number in its state field, hands itself to the
 * builder through bjqro, and returns. The next call to xzibe jumps back to that await. The passive
 * and active handlers first await yngoa and hopgz, then choose one reply, and on success store a
 * data connection in the owner's dataConnectTask through StartDataConnection. They share owner
 * state such as restartOffset, usyhc, quige and passiveListener, so the order in which commands
 * arrive changes later results.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers;

namespace obdevio
{
	internal partial class FtpSessionHandler : hjjmp, IDisposable, hetrp, IOutgoingChannel
	{
		private partial struct PasvStateMachine : njeeu
		{
			/// <summary>
			/// Resume numbers are 0 after yngoa, 1 after the hopgz check, 2 after a refusal or
			/// error reply, 3 after afsxh and 4 after the 227 or 229 reply. The value -1 means
			/// running and -2 means finished. Any value outside 0 to 4 starts from the top.
			/// </summary>
			void njeeu.xzibe()
			{
				int state = this.qsrax;
				FtpSessionHandler owner = this.qldhx;
				try
				{
					egtua reply = default(egtua);
					egtua awaiter;
					bool announce = false;
					// States 2 and 3 both resume a reply that has already been sent. State 3 comes
					// only from the afsxh path, so announce is restored to true and the
					// passive-mode reply and data connection still follow.
					if (state == 2 || state == 3)
					{
						awaiter = this.kgrot;
						this.kgrot = default(egtua);
						this.qsrax = -1;
						awaiter.mflqe();
						announce = state == 3;
					}
					else if (state != 4)
					{
						blnua<bool> check;
						if (state != 1)
						{
							if (state != 0)
							{
								// On a fresh run yngoa(false) is awaited before anything else, and
								// the hopgz check follows it in the same order on every path.
								reply = xheww.dgvyf(owner.yngoa(false), false);
								awaiter = reply.digmv();
								if (!awaiter.zleao)
								{
									this.qsrax = 0;
									this.kgrot = awaiter;
									// The awaiter is stored before bjqro so that the resumed call
									// can read it back at state 0. Returning here leaves the
									// builder unfinished, and completion is reported later.
									this.npxpr.bjqro<egtua, FtpSessionHandler.PasvStateMachine>(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = this.kgrot;
								this.kgrot = default(egtua);
								this.qsrax = -1;
							}
							awaiter.mflqe();
							// The command is handled only when the awaited hopgz result is true.
							// When it is false, the method finishes without any reply from this
							// code.
							blnua<bool> pending = xheww.jfhgr<bool>(owner.hopgz(), false);
							check = pending.dgasj();
							if (!check.izdip)
							{
								this.qsrax = 1;
								this.ypfyj = check;
								this.npxpr.bjqro<blnua<bool>, FtpSessionHandler.PasvStateMachine>(ref check, ref this);
								return;
							}
						}
						else
						{
							check = this.ypfyj;
							this.ypfyj = default(blnua<bool>);
							this.qsrax = -1;
						}
						if (check.nocsi())
						{
							bool listen = false;
							// A positive restartOffset is reset to zero and the command is refused
							// with CommandAfterRestReply, so the next data request is judged on its
							// own.
							if (owner.restartOffset > 0L)
							{
								owner.restartOffset = 0L;
								reply = xheww.dgvyf(owner.SendReplyAsync(CommandAfterRestReply, this.ymwrn), false);
							}
							else if (owner.usyhc && !this.djoug)
							{
								// usyhc is set by an earlier "ALL" argument. After that, only the
								// extended form (djoug true) may still open a passive listener.
								reply = xheww.dgvyf(owner.btvqs(SendEpsvInsteadReply), false);
							}
							else
							{
								// The argument is trimmed first, so " 2 " is treated as "2" and an
								// argument made only of spaces counts as empty.
								string text = this.xpsim.Trim();
								// When djoug is false, any argument at all is refused with
								// InvalidArgumentReply; only the extended form reads the protocol
								// argument.
								if (!this.djoug && text.Length > 0)
								{
									reply = xheww.dgvyf(owner.btvqs(InvalidArgumentReply), false);
								}
								else
								{
									switch (text)
									{
									// An empty argument accepts the address family of the control
									// channel's buwbq endpoint. "1" requires IPv4 and "2" requires
									// IPv6, and each refusal names the other number. For example,
									// "1" on an IPv6 control connection gets 522 with "Use (2)".
									case "":
										listen = true;
										break;
									case "1":
										if (owner.controlChannel.buwbq.AddressFamily == AddressFamily.InterNetwork)
										{
											listen = true;
										}
										else
										{
											reply = xheww.dgvyf(owner.btvqs("522 Network protocol not supported. Use (2)"), false);
										}
										break;
									case "2":
										if (owner.controlChannel.buwbq.AddressFamily == AddressFamily.InterNetworkV6)
										{
											listen = true;
										}
										else
										{
											reply = xheww.dgvyf(owner.btvqs("522 Network protocol not supported. Use (1)"), false);
										}
										break;
									case "ALL":
										// Once usyhc is set, later passive requests without the
										// extended flag and all active-mode requests are refused
										// with SendEpsvInsteadReply, as the earlier branches show.
										owner.usyhc = true;
										reply = xheww.dgvyf(owner.btvqs("200 'EPSV' OK."), false);
										break;
									default:
										reply = xheww.dgvyf(owner.btvqs("522 Network protocol not supported. Use one of (1,2)"), false);
										break;
									}
								}
							}
							if (listen)
							{
								// The listener uses the same address family as buwbq and is kept
								// in owner.passiveListener, where the announce step reads its port
								// and ReleasePassiveListener can drop it.
								owner.passiveListener = new Socket(owner.controlChannel.buwbq.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
								owner.LogDebug("{0}::binding.", this.ymwrn);
								// A null FtpDataPortRange falls back to PortRange.Any. hpecj
								// receives the socket and the buwbq address, and its result
								// decides between listening and the 550 reply.
								if ((owner.settings.FtpDataPortRange ?? PortRange.Any).hpecj(owner.passiveListener, owner.controlChannel.buwbq.Address))
								{
									owner.LogDebug("{0}::listening({1}).", this.ymwrn, owner.passiveListener.LocalEndPoint);
									// The backlog is one pending connection, which is enough for
									// the single data connection of this command.
									owner.passiveListener.Listen(1);
									announce = true;
									// When ntpep is set, the reply from afsxh is sent before the
									// passive-mode reply, and the announce flag keeps the
									// single-reply path below from also sending a reply.
									if (owner.controlChannel.ntpep)
									{
										reply = xheww.dgvyf(owner.controlChannel.afsxh(), false);
										awaiter = reply.digmv();
										if (!awaiter.zleao)
										{
											this.qsrax = 3;
											this.kgrot = awaiter;
											this.npxpr.bjqro<egtua, FtpSessionHandler.PasvStateMachine>(ref awaiter, ref this);
											return;
										}
										awaiter.mflqe();
									}
								}
								else
								{
									// When binding fails, ReleasePassiveListener runs before the
									// 550 reply is sent, and no data channel is created.
									owner.ReleasePassiveListener(false);
									reply = xheww.dgvyf(owner.btvqs("550 No free port available."), false);
								}
							}
							// On every path where announce stays false, one branch above has
							// already assigned reply, whether it is a refusal, a 522 or 550 error,
							// or the 200 reply for "ALL". That reply is awaited here, and the
							// method ends without a data connection.
							if (!announce)
							{
								awaiter = reply.digmv();
								if (!awaiter.zleao)
								{
									this.qsrax = 2;
									this.kgrot = awaiter;
									this.npxpr.bjqro<egtua, FtpSessionHandler.PasvStateMachine>(ref awaiter, ref this);
									return;
								}
								awaiter.mflqe();
							}
						}
					}
					if (announce || state == 4)
					{
						if (state != 4)
						{
							// The port comes from the bound listener, so it reflects whatever
							// hpecj chose within the range.
							int port = ((IPEndPoint)owner.passiveListener.LocalEndPoint).Port;
							if (this.djoug)
							{
								// The extended reply carries only the port. For port 50000 it
								// reads "(|||50000|)".
								reply = xheww.dgvyf(owner.SendReplyAsync("229 Entering Extended Passive Mode (|||{0}|)", port), false);
							}
							else
							{
								IPAddress ipaddress = owner.settings.FtpServerPublicIP ?? owner.controlChannel.buwbq.Address;
								reply = xheww.dgvyf(owner.SendReplyAsync("227 Entering Passive Mode ({0},{1},{2})", ipaddress.ToString().Replace('.', ','), port / 256, port % 256), false);
							}
							awaiter = reply.digmv();
							if (!awaiter.zleao)
							{
								this.qsrax = 4;
								this.kgrot = awaiter;
								this.npxpr.bjqro<egtua, FtpSessionHandler.PasvStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.kgrot;
							this.kgrot = default(egtua);
							this.qsrax = -1;
						}
						awaiter.mflqe();
						// The data connection is started only after the passive-mode reply has
						// completed. quige, which PROT sets, is passed along, and the returned
						// task is stored rather than awaited here.
						owner.dataConnectTask = owner.StartDataConnection(coqri.mnoxa, owner.quige, null);
					}
				}
				catch (Exception exception)
				{
					// Any exception, including one from an awaited reply, finishes the machine
					// with state -2 and hands the exception to the builder through ecaro.
					this.qsrax = -2;
					this.npxpr.ecaro(exception);
					return;
				}
				this.qsrax = -2;
				this.npxpr.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				// udsqy only forwards the boxed machine to the builder's lfbka.
				this.npxpr.lfbka(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PbszStateMachine : njeeu
		{
			/// <summary>
			/// Sends exactly one reply and changes no owner state. State 0 resumes after that
			/// reply.
			/// </summary>
			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler owner = this.owner;
				try
				{
					egtua awaiter;
					if (state != 0)
					{
						egtua reply;
						// Before the control channel is secured, grdfq is false, and the command is
						// refused: with 502 when TlsUnavailable is set, otherwise with
						// ExpectedAuthReply.
						if (!owner.controlChannel.grdfq)
						{
							if (owner.TlsUnavailable)
							{
								reply = xheww.dgvyf(owner.btvqs("502 'PBSZ' command disabled."), false);
							}
							else
							{
								reply = xheww.dgvyf(owner.btvqs(ExpectedAuthReply), false);
							}
						}
						else if (this.argument == "0")
						{
							// The argument is compared as it stands, without trimming or case
							// change, so only the exact text "0" gets 200 and everything else,
							// including " 0", gets 501.
							reply = xheww.dgvyf(owner.btvqs("200 'PBSZ' OK."), false);
						}
						else
						{
							reply = xheww.dgvyf(owner.btvqs("501 Invalid buffer size."), false);
						}
						awaiter = reply.digmv();
						if (!awaiter.zleao)
						{
							this.state = 0;
							this.pendingReply = awaiter;
							this.builder.bjqro<egtua, FtpSessionHandler.PbszStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingReply;
						this.pendingReply = default(egtua);
						this.state = -1;
					}
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					this.state = -2;
					this.builder.ecaro(exception);
					return;
				}
				this.state = -2;
				this.builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				this.builder.lfbka(stateMachine);
			}

			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			public string argument;

			/// <summary>
			/// Holds the incomplete reply awaiter across a suspension and is reset to default as
			/// soon as it is read back.
			/// </summary>
			private egtua pendingReply;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PortStateMachine : njeeu
		{
			/// <summary>
			/// Follows the same yngoa, hopgz and reply order as the passive handler, using the same
			/// resume numbers 0 to 4. Here state 3 restores connect instead of announce. On success
			/// the reply is "200" and the data connection targets the parsed endpoint.
			/// </summary>
			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler owner = this.owner;
				try
				{
					egtua reply = default(egtua);
					egtua awaiter;
					bool connect = false;
					if (state == 2 || state == 3)
					{
						awaiter = this.pendingReply;
						this.pendingReply = default(egtua);
						this.state = -1;
						awaiter.mflqe();
						connect = state == 3;
					}
					else if (state != 4)
					{
						blnua<bool> check;
						if (state != 1)
						{
							if (state != 0)
							{
								reply = xheww.dgvyf(owner.yngoa(false), false);
								awaiter = reply.digmv();
								if (!awaiter.zleao)
								{
									this.state = 0;
									this.pendingReply = awaiter;
									this.builder.bjqro<egtua, FtpSessionHandler.PortStateMachine>(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = this.pendingReply;
								this.pendingReply = default(egtua);
								this.state = -1;
							}
							awaiter.mflqe();
							blnua<bool> pending = xheww.jfhgr<bool>(owner.hopgz(), false);
							check = pending.dgasj();
							if (!check.izdip)
							{
								this.state = 1;
								this.pendingCheck = check;
								this.builder.bjqro<blnua<bool>, FtpSessionHandler.PortStateMachine>(ref check, ref this);
								return;
							}
						}
						else
						{
							check = this.pendingCheck;
							this.pendingCheck = default(blnua<bool>);
							this.state = -1;
						}
						if (check.nocsi())
						{
							if (owner.restartOffset > 0L)
							{
								owner.restartOffset = 0L;
								reply = xheww.dgvyf(owner.SendReplyAsync(CommandAfterRestReply, this.command), false);
							}
							else if (owner.usyhc)
							{
								// Unlike the passive handler, usyhc refuses active-mode requests
								// in both forms, whatever extended says.
								reply = xheww.dgvyf(owner.btvqs(SendEpsvInsteadReply), false);
							}
							else
							{
								bool parsed;
								// extended picks which parser reads the host and port argument;
								// either one fills the target address and port that the connect
								// below uses.
								if (this.extended)
								{
									parsed = FtpUtil.ParseExtendedAddress(this.argument, out this.targetAddress, out this.targetPort);
								}
								else
								{
									parsed = FtpUtil.ParsePortAddress(this.argument, out this.targetAddress, out this.targetPort);
								}
								if (!parsed)
								{
									reply = xheww.dgvyf(owner.btvqs(InvalidArgumentReply), false);
								}
								else if (!owner.settings.gibzx && !this.targetAddress.Equals(owner.controlChannel.ioavq.Address))
								{
									reply = xheww.dgvyf(owner.btvqs("425 Connections to other hosts not allowed."), false);
								}
								else
								{
									// connect is set before afsxh is awaited so that a suspension
									// there resumes at state 3 with connect restored to true.
									connect = true;
									if (owner.controlChannel.ntpep)
									{
										reply = xheww.dgvyf(owner.controlChannel.afsxh(), false);
										awaiter = reply.digmv();
										if (!awaiter.zleao)
										{
											this.state = 3;
											this.pendingReply = awaiter;
											this.builder.bjqro<egtua, FtpSessionHandler.PortStateMachine>(ref awaiter, ref this);
											return;
										}
										awaiter.mflqe();
									}
								}
							}
							// When connect is false, reply holds the refusal from one of the
							// branches above, and that refusal is the only reply sent.
							if (!connect)
							{
								awaiter = reply.digmv();
								if (!awaiter.zleao)
								{
									this.state = 2;
									this.pendingReply = awaiter;
									this.builder.bjqro<egtua, FtpSessionHandler.PortStateMachine>(ref awaiter, ref this);
									return;
								}
								awaiter.mflqe();
							}
						}
					}
					if (connect || state == 4)
					{
						if (state != 4)
						{
							// The reply echoes the command name, so a command of "PORT" yields
							// "200 'PORT' OK.".
							reply = xheww.dgvyf(owner.SendReplyAsync("200 '{0}' OK.", this.command), false);
							awaiter = reply.digmv();
							if (!awaiter.zleao)
							{
								this.state = 4;
								this.pendingReply = awaiter;
								this.builder.bjqro<egtua, FtpSessionHandler.PortStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.pendingReply;
							this.pendingReply = default(egtua);
							this.state = -1;
						}
						awaiter.mflqe();
						// The endpoint is built from the address and port filled in by the parser,
						// and quige carries the protection level chosen by PROT.
						owner.dataConnectTask = owner.StartDataConnection(coqri.aypps, owner.quige, new IPEndPoint(this.targetAddress, this.targetPort));
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					// targetAddress is cleared on both the failure and the success exit, so the
					// finished struct keeps no reference to the parsed address.
					this.targetAddress = null;
					this.builder.ecaro(exception);
					return;
				}
				this.state = -2;
				this.targetAddress = null;
				this.builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				this.builder.lfbka(stateMachine);
			}

			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			public string command;

			/// <summary>
			/// Selects ParseExtendedAddress when true and ParsePortAddress when false.
			/// </summary>
			public bool extended;

			public string argument;

			private IPAddress targetAddress;

			/// <summary>
			/// Set together with targetAddress by whichever parser runs, and read only when the
			/// data connection is started.
			/// </summary>
			private int targetPort;

			private egtua pendingReply;

			/// <summary>
			/// Holds the incomplete hopgz check across a suspension at state 1 and is cleared on
			/// resume.
			/// </summary>
			private blnua<bool> pendingCheck;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct ProtStateMachine : njeeu
		{
			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler owner = this.owner;
				try
				{
					egtua awaiter;
					if (state != 0)
					{
						egtua reply;
						if (!owner.controlChannel.grdfq)
						{
							if (owner.TlsUnavailable)
							{
								reply = xheww.dgvyf(owner.btvqs("502 'PROT' command disabled."), false);
							}
							else
							{
								reply = xheww.dgvyf(owner.btvqs(ExpectedAuthReply), false);
							}
						}
						else
						{
							// The argument is upper-cased, so "p" and "P" are the same. A null
							// argument throws here, and the machine ends through ecaro.
							switch (this.argument.ToUpperInvariant())
							{
							case "C":
								// "C" is refused with 534 when FtpDataTransferTlsMode equals the
								// enum's default value. Otherwise quige is set to false, and
								// StartDataConnection receives that value later.
								if (owner.settings.FtpDataTransferTlsMode == default(FtpTlsMode))
								{
									reply = xheww.dgvyf(owner.SendReplyAsync("534 '{0} {1}' not allowed.", this.command, this.argument), false);
								}
								else
								{
									owner.quige = false;
									reply = xheww.dgvyf(owner.btvqs("200 'PROT' OK."), false);
								}
								break;
							case "P":
								// "P" is refused only when the mode is Disallow. Otherwise quige
								// becomes true for later data connections.
								if (owner.settings.FtpDataTransferTlsMode == FtpTlsMode.Disallow)
								{
									reply = xheww.dgvyf(owner.SendReplyAsync("534 '{0} {1}' not allowed.", this.command, this.argument), false);
								}
								else
								{
									owner.quige = true;
									reply = xheww.dgvyf(owner.btvqs("200 'PROT' OK."), false);
								}
								break;
							default:
								// Any other letter gets 504 naming the argument, and quige keeps
								// its previous value.
								reply = xheww.dgvyf(owner.SendReplyAsync("504 Protection level '{0}' not supported.", this.argument), false);
								break;
							}
						}
						awaiter = reply.digmv();
						if (!awaiter.zleao)
						{
							this.state = 0;
							this.pendingReply = awaiter;
							this.builder.bjqro<egtua, FtpSessionHandler.ProtStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingReply;
						this.pendingReply = default(egtua);
						this.state = -1;
					}
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					this.state = -2;
					this.builder.ecaro(exception);
					return;
				}
				this.state = -2;
				this.builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				this.builder.lfbka(stateMachine);
			}

			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			public string argument;

			public string command;

			private egtua pendingReply;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PwdStateMachine : njeeu
		{
			/// <summary>
			/// Sends the single 257 reply and suspends at state 0 if that reply has not yet
			/// completed.
			/// </summary>
			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler owner = this.owner;
				try
				{
					egtua awaiter;
					if (state != 0)
					{
						// The current directory is formatted by FtpExtensions.EscapePath before it
						// is placed between the double quotes of the 257 reply.
						awaiter = xheww.dgvyf(owner.SendReplyAsync("257 \"{0}\" is current directory.", FtpExtensions.EscapePath(owner.currentDirectory)), false);
						// The task from SendReplyAsync is replaced by its awaiter, and the same
						// variable is reused for the completion check.
						awaiter = awaiter.digmv();
						if (!awaiter.zleao)
						{
							this.state = 0;
							this.pendingReply = awaiter;
							this.builder.bjqro<egtua, FtpSessionHandler.PwdStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingReply;
						this.pendingReply = default(egtua);
						this.state = -1;
					}
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					this.state = -2;
					this.builder.ecaro(exception);
					return;
				}
				this.state = -2;
				this.builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				this.builder.lfbka(stateMachine);
			}

			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			private egtua pendingReply;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct QuitStateMachine : njeeu
		{
			/// <summary>
			/// Resume number 0 follows the gxipz check and 1 follows the 221 reply. close starts as
			/// true, so with no transferTask the method goes straight to the reply.
			/// </summary>
			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler owner = this.owner;
				try
				{
					bool close = true;
					// The gxipz check runs only when transferTask is set. Without it the session
					// closes at once with 221. When the check returns false, no 221 is sent.
					if (state != 1 && (state == 0 || owner.transferTask != null))
					{
						blnua<bool> check;
						if (state != 0)
						{
							blnua<bool> pending = xheww.jfhgr<bool>(owner.gxipz(false), false);
							check = pending.dgasj();
							if (!check.izdip)
							{
								this.state = 0;
								this.pendingCheck = check;
								this.builder.bjqro<blnua<bool>, FtpSessionHandler.QuitStateMachine>(ref check, ref this);
								return;
							}
						}
						else
						{
							check = this.pendingCheck;
							this.pendingCheck = default(blnua<bool>);
							this.state = -1;
						}
						// The result of gxipz decides whether the 221 reply is sent. A false
						// result ends the method with no reply from this code.
						close = check.nocsi();
					}
					if (close)
					{
						egtua awaiter;
						if (state != 1)
						{
							// On resume at state 1 this send is skipped and only the stored
							// awaiter is completed.
							egtua reply = xheww.dgvyf(owner.btvqs("221 Closing session."), false);
							awaiter = reply.digmv();
							if (!awaiter.zleao)
							{
								this.state = 1;
								this.pendingReply = awaiter;
								this.builder.bjqro<egtua, FtpSessionHandler.QuitStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.pendingReply;
							this.pendingReply = default(egtua);
							this.state = -1;
						}
						awaiter.mflqe();
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					this.builder.ecaro(exception);
					return;
				}
				this.state = -2;
				this.builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				this.builder.lfbka(stateMachine);
			}

			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			private blnua<bool> pendingCheck;

			private egtua pendingReply;
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct hz : njeeu
		{
			public int state;

			public kvihs builder;

			public string hwujy;

			public FtpSessionHandler owner;

			private egtua pendingAwaiter;
		}
	}
}

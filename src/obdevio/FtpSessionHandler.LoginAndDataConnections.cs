/*
 * Runs the step machines behind this part of an FTP session: the SYST, TYPE, USER and
 * unknown-command replies, and the data-connection cycle of opening, securing, finishing and
 * closing a transfer channel. Each struct keeps an int state, a builder, its owner session and a
 * saved awaiter. xzibe runs until an awaiter's zleao or izdip is false, then stores a resume
 * state, passes itself to the builder and returns, and the next xzibe call continues from that
 * state. Results and exceptions go to the builder's completion calls: cikrj or pysru on success,
 * ecaro or gtxnv on failure. The data-connection machines share session fields such as
 * dataConnectTask, dataConnection, transferTask and iayzn.
 */
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace obdevio
{
	internal partial class FtpSessionHandler : hjjmp, IDisposable, hetrp, IOutgoingChannel
	{
		/// <summary>
		/// Sends the SYST reply, code 215, with Environment.OSVersion.Platform as the argument for
		/// {0}, for example "215 Win32NT" on Windows.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SystStateMachine : njeeu
		{
			/// <summary>
			/// Resume point. 0 means the reply send is pending, -1 means running after a resume,
			/// and -2 means finished.
			/// </summary>
			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			/// <summary>
			/// Holds the awaiter while suspended. It is reset to default on resume so no stale
			/// awaiter stays in the struct.
			/// </summary>
			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				try
				{
					egtua awaitable;
					egtua awaiter;
					// Any state other than 0 starts from the top. 0 resumes after the reply send.
					if (state != 0)
					{
						awaitable = xheww.dgvyf(session.SendReplyAsync("215 {0}", Environment.OSVersion.Platform), false);
						awaiter = awaitable.digmv();
						// When zleao is false, state 0 and the awaiter are saved and the struct is
						// handed by ref to bjqro. The next xzibe call then takes the else branch.
						if (!awaiter.zleao)
						{
							state = (this.state = 0);
							pendingAwaiter = awaiter;
							builder.bjqro(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(egtua);
						state = (this.state = -1);
					}
					// mflqe runs on both the direct and the resumed path, so a failed send
					// surfaces here and reaches the catch.
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					// The machine is marked -2 before the builder is told, on both the failure
					// path (ecaro) and the success path (cikrj).
					this.state = -2;
					builder.ecaro(exception);
					return;
				}
				this.state = -2;
				builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.lfbka(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct TypeStateMachine : njeeu
		{
			public int state;

			public kvihs builder;

			public string argument;

			public FtpSessionHandler owner;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				try
				{
					egtua awaitable;
					egtua awaiter;
					// States 0 and 1 resume the same await. They record whether the 500 or the 200
					// reply was pending, and nothing after the await reads that difference.
					if (state == 0 || state == 1)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(egtua);
						state = (this.state = -1);
					}
					else
					{
						string reply = "500 Unknown 'REPRESENTATION TYPE' requested. Only 'A' and 'I' are supported.";
						// awaitState stays 0 for the 500 reply and becomes 1 once a supported type
						// matches.
						int awaitState = 0;
						// Example: "a n" becomes "A N" and matches. "L 8" or "E" match no case and
						// keep the 500 reply.
						switch (argument.ToUpperInvariant())
						{
						case "A":
						case "A N":
							session.transferType = uenck.lbiuz;
							reply = "200 'TYPE' OK.";
							awaitState = 1;
							break;
						case "I":
							session.transferType = uenck.lzgnf;
							reply = "200 'TYPE' OK.";
							awaitState = 1;
							break;
						}
						awaitable = xheww.dgvyf(session.btvqs(reply), false);
						awaiter = awaitable.digmv();
						if (!awaiter.zleao)
						{
							state = (this.state = awaitState);
							pendingAwaiter = awaiter;
							builder.bjqro(ref awaiter, ref this);
							return;
						}
					}
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					this.state = -2;
					builder.ecaro(exception);
					return;
				}
				this.state = -2;
				builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.lfbka(stateMachine);
			}
		}

		/// <summary>
		/// Answers any command not otherwise handled with a 500 reply that carries the command text
		/// as the {0} argument, for example "500 'FOO' command not understood." for FOO.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct UnknownCommandStateMachine : njeeu
		{
			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			public string command;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				try
				{
					egtua awaitable;
					egtua awaiter;
					if (state != 0)
					{
						awaitable = xheww.dgvyf(session.SendReplyAsync("500 '{0}' command not understood.", command), false);
						awaiter = awaitable.digmv();
						if (!awaiter.zleao)
						{
							state = (this.state = 0);
							pendingAwaiter = awaiter;
							builder.bjqro(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(egtua);
						state = (this.state = -1);
					}
					awaiter.mflqe();
				}
				catch (Exception exception)
				{
					this.state = -2;
					builder.ecaro(exception);
					return;
				}
				this.state = -2;
				builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.lfbka(stateMachine);
			}
		}

		/// <summary>
		/// Handles USER by sending exactly one reply. The 230, 331 and 501 replies depend on the
		/// session state and on what host.AcceptUser returns. Only the 331 case changes the
		/// FtpState, and it does so after the reply is sent.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct UserStateMachine : njeeu
		{
			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			public string userName;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				try
				{
					egtua awaitable;
					egtua awaiter;
					int awaitState;
					// States 0 to 5 are resume points, one per reply branch. awaitState keeps the
					// branch across the suspension so the code after the await knows which reply
					// went out.
					if (state >= 0 && state <= 5)
					{
						awaitState = state;
						awaiter = pendingAwaiter;
						pendingAwaiter = default(egtua);
						state = (this.state = -1);
					}
					else
					{
						// The checks run in order: already logged in, then the
						// TlsRequired/IsControlSecure condition with reply ExpectedAuthReply, then
						// a missing name, then authentication.
						if (session.IsLoggedIn)
						{
							awaitState = 0;
							awaitable = xheww.dgvyf(session.btvqs("501 Disconnect first to re-login."), false);
						}
						else if (session.TlsRequired && !session.IsControlSecure)
						{
							awaitState = 1;
							awaitable = xheww.dgvyf(session.btvqs(ExpectedAuthReply), false);
						}
						else if (string.IsNullOrEmpty(userName))
						{
							awaitState = 2;
							awaitable = xheww.dgvyf(session.btvqs("501 User name not specified."), false);
						}
						else
						{
							ServerUser user;
							string message;
							// AcceptUser has three outcomes. True with a user logs in at once
							// (230). True with a null user asks for a password (331). False
							// rejects the name (501).
							if (session.host.AcceptUser(session.serverSession, userName, out user, out message))
							{
								if (user != null)
								{
									// Order matters here. The user context is built from user, the
									// file system from user and context, and pathSemantics from
									// the file system.
									session.user = user;
									session.userContext = session.host.CreateUserContext(session.serverSession, session.user);
									session.fileSystem = session.host.GetFileSystem(session.serverSession, session.user, session.userContext);
									session.pathSemantics = session.fileSystem.zdbgs();
									// A message returned by AcceptUser takes precedence. The
									// default text is used only when that message is null.
									message = message ?? zwsqb.ilcsh("User '{0}' logged in.", userName);
									awaitState = 3;
									awaitable = xheww.dgvyf(session.qoliu("230", message), false);
								}
								else
								{
									// notrt keeps the given name while the session waits for a
									// password. No user object is set yet.
									session.notrt = userName;
									message = message ?? zwsqb.ilcsh("Password required for '{0}'.", userName);
									awaitState = 4;
									awaitable = xheww.dgvyf(session.qoliu("331", message), false);
								}
							}
							else
							{
								message = message ?? "Authentication rejected";
								awaitState = 5;
								awaitable = xheww.dgvyf(session.qoliu("501", message), false);
							}
						}
						awaiter = awaitable.digmv();
						if (!awaiter.zleao)
						{
							state = (this.state = awaitState);
							pendingAwaiter = awaiter;
							builder.bjqro(ref awaiter, ref this);
							return;
						}
					}
					awaiter.mflqe();
					// Only the 331 branch moves the session to WaitingForPassword, and only after
					// the reply has been sent. A failed send skips this step.
					if (awaitState == 4)
					{
						session.TrySetState(FtpState.WaitingForPassword);
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					builder.ecaro(exception);
					return;
				}
				this.state = -2;
				builder.cikrj();
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.lfbka(stateMachine);
			}
		}

		/// <summary>
		/// Turns the pending dataConnectTask into a channel. It takes the task and clears it on the
		/// session, then awaits its DataConnectionResult. An Error is reported to the client
		/// through jkxbz, and Channel is returned as the result in every case, including when Error
		/// is set.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct OpenDataChannelStateMachine : njeeu
		{
			public int state;

			public zdtqd<drofv> builder;

			public FtpSessionHandler owner;

			private DataConnectionResult connectResult;

			private blnua<DataConnectionResult> pendingConnection;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				drofv result;
				try
				{
					try
					{
						blnua<DataConnectionResult> connectAwaitable;
						blnua<DataConnectionResult> connectAwaiter;
						egtua awaitable;
						egtua awaiter;
						// State 0 resumes the connect await and state 1 resumes the error-reply
						// await. Any other state starts from the top.
						if (state != 1)
						{
							if (state == 0)
							{
								connectAwaiter = pendingConnection;
								pendingConnection = default(blnua<DataConnectionResult>);
								state = (this.state = -1);
							}
							else
							{
								Task<DataConnectionResult> pending = session.dataConnectTask;
								// With no pending task, FtpSessionException is thrown and reaches
								// the builder through gtxnv.
								if (pending == null)
								{
									throw new FtpSessionException("No pending data connection to establish.", true);
								}
								// The task is cleared before it is awaited, so a second call on
								// the same session finds null and throws.
								session.dataConnectTask = null;
								session.iayzn = false;
								session.timeouts.ekkui();
								connectAwaitable = xheww.jfhgr(pending, false);
								connectAwaiter = connectAwaitable.dgasj();
								if (!connectAwaiter.izdip)
								{
									state = (this.state = 0);
									pendingConnection = connectAwaiter;
									builder.qbskn(ref connectAwaiter, ref this);
									return;
								}
							}
							connectResult = connectAwaiter.nocsi();
							// A failed connection still yields a result. The error is sent as a
							// reply first, and then Channel is returned.
							if (connectResult.Error != null)
							{
								awaitable = xheww.dgvyf(session.jkxbz(connectResult.Error, false), false);
								awaiter = awaitable.digmv();
								if (!awaiter.zleao)
								{
									state = (this.state = 1);
									pendingAwaiter = awaiter;
									builder.qbskn(ref awaiter, ref this);
									return;
								}
								awaiter.mflqe();
							}
						}
						else
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(egtua);
							state = (this.state = -1);
							awaiter.mflqe();
						}
						result = connectResult.Channel;
					}
					finally
					{
						// state is 0 or 1 only while suspended, so the passive listener is
						// released once, when the machine completes or fails, and not at each
						// suspension.
						if (state < 0)
						{
							session.ReleasePassiveListener(false);
						}
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					builder.gtxnv(exception);
					return;
				}
				this.state = -2;
				builder.pysru(result);
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.ocyib(stateMachine);
			}
		}

		/// <summary>
		/// Finishes a transfer. It awaits the stored transferTask, then tthlq, then sends the final
		/// reply: 426 for a failed or canceled transfer, and 226 with a note on how the data
		/// connection shut down. The result is true when there was no transfer or the reply was
		/// sent, and false when sending the reply failed.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct CompleteTransferStateMachine : njeeu
		{
			public int state;

			public zdtqd<bool> builder;

			public FtpSessionHandler owner;

			public bool keep;

			private ebaga status;

			private Exception error;

			private object caughtException;

			private int lhaqi;

			private blnua<ebaga> pendingStatus;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				Task<ebaga> task = null;
				int state = this.state;
				FtpSessionHandler session = owner;
				bool result;
				try
				{
					bool hasTransfer = true;
					// On first entry (state below 0) the task is read from the session. With no
					// task the result is true at once and no reply is sent.
					if (state < 0)
					{
						task = session.transferTask;
						if (task == null)
						{
							hasTransfer = false;
						}
						else
						{
							// When keep is set, the finished transfer task stays stored on the
							// session. Otherwise it is taken and cleared.
							if (!keep)
							{
								session.transferTask = null;
							}
							// Resets the working fields so that values from an earlier run of this
							// struct cannot leak into this one.
							status = ebaga.tqmoy;
							error = null;
							caughtException = null;
							lhaqi = 0;
						}
					}
					if (!hasTransfer)
					{
						result = true;
					}
					else
					{
						egtua awaitable;
						egtua awaiter;
						// States 0 and 1 belong to the first phase, which awaits the transfer and
						// then tthlq. States 2 to 7 resume the final reply send.
						if (state <= 1)
						{
							if (state != 1)
							{
								try
								{
									try
									{
										blnua<ebaga> statusAwaitable;
										blnua<ebaga> statusAwaiter;
										if (state != 0)
										{
											statusAwaitable = xheww.jfhgr(task, false);
											statusAwaiter = statusAwaitable.dgasj();
											if (!statusAwaiter.izdip)
											{
												state = (this.state = 0);
												pendingStatus = statusAwaiter;
												builder.qbskn(ref statusAwaiter, ref this);
												return;
											}
										}
										else
										{
											statusAwaiter = pendingStatus;
											pendingStatus = default(blnua<ebaga>);
											state = (this.state = -1);
										}
										status = statusAwaiter.nocsi();
									}
									catch (Exception ex)
									{
										// A transfer failure is kept in error instead of being
										// thrown, so tthlq still runs and a 426 reply can be
										// chosen.
										error = ex;
									}
								}
								catch (Exception ex2)
								{
									caughtException = ex2;
								}
								// tthlq is awaited after the transfer whether the transfer
								// succeeded or failed, and before the reply is chosen.
								awaitable = xheww.dgvyf(session.tthlq(), false);
								awaiter = awaitable.digmv();
								if (!awaiter.zleao)
								{
									state = (this.state = 1);
									pendingAwaiter = awaiter;
									builder.qbskn(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(egtua);
								state = (this.state = -1);
							}
							awaiter.mflqe();
							// An exception kept in caughtException is rethrown only after tthlq
							// completes. It skips the reply and goes to the builder through gtxnv.
							Exception captured = caughtException as Exception;
							if (captured != null)
							{
								throw captured;
							}
							caughtException = null;
						}
						try
						{
							if (state < 2)
							{
								int awaitState;
								if (error != null)
								{
									// Cancellation-type failures give "timed out" or "canceled"
									// depending on IsDataTimeout(). Any other failure is logged and
									// reported as failed.
									if (FtpExtensions.ContainsCancellation(error))
									{
										if (session.IsDataTimeout())
										{
											awaitState = 5;
											awaitable = xheww.dgvyf(session.btvqs("426 Transfer timed out."), false);
										}
										else
										{
											awaitState = 6;
											awaitable = xheww.dgvyf(session.btvqs("426 Transfer canceled."), false);
										}
									}
									else
									{
										session.LogFailure("Data transfer failed: {0}", error, true);
										awaitState = 7;
										awaitable = xheww.dgvyf(session.btvqs("426 Transfer failed."), false);
									}
								}
								else
								{
									// With no error, status picks the 226 wording: ccogm means
									// shut-down failed, yhduv means shut-down timed out, and any
									// other value gives the plain text.
									switch (status)
									{
									case ebaga.ccogm:
										awaitState = 3;
										awaitable = xheww.dgvyf(session.btvqs("226 Transfer complete (shut-down on data connection failed)."), false);
										break;
									case ebaga.yhduv:
										awaitState = 2;
										awaitable = xheww.dgvyf(session.btvqs("226 Transfer complete (shut-down on data connection timed out)."), false);
										break;
									default:
										awaitState = 4;
										awaitable = xheww.dgvyf(session.btvqs("226 Transfer complete."), false);
										break;
									}
								}
								awaiter = awaitable.digmv();
								if (!awaiter.zleao)
								{
									state = (this.state = awaitState);
									pendingAwaiter = awaiter;
									builder.qbskn(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(egtua);
								state = (this.state = -1);
							}
							awaiter.mflqe();
							result = true;
						}
						catch (Exception failure)
						{
							// A failure while sending the final reply is logged and turned into a
							// false result instead of an exception.
							session.LogFailure("Failed to send final data transfer response: {0}", failure, true);
							result = false;
						}
						finally
						{
							// iayzn is reset once the reply phase ends, whether it succeeded or
							// failed, but not while suspended.
							if (state < 0)
							{
								session.iayzn = false;
							}
						}
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					// error is cleared on every exit so the finished struct does not keep the
					// exception.
					error = null;
					builder.gtxnv(exception);
					return;
				}
				this.state = -2;
				error = null;
				builder.pysru(result);
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.ocyib(stateMachine);
			}
		}

		/// <summary>
		/// Opens an outgoing TCP data socket to endPoint. When the control channel's buwbq port is
		/// below 1024, it first binds to that address and the port minus one with ReuseAddress. For
		/// example, control port 21 gives local port 20. It returns the connected socket with
		/// NoDelay set, or null after closing the connector on any failure.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct ConnectActiveSocketStateMachine : njeeu
		{
			public int state;

			public zdtqd<Socket> builder;

			public IPEndPoint endPoint;

			public FtpSessionHandler owner;

			public CancellationToken cancellationToken;

			private SocketConnector connector;

			private bool bound;

			private blnua<qnfwx> pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				Socket result;
				try
				{
					// Only a fresh start creates the connector and the socket. The socket uses
					// endPoint's address family, so an IPv6 endpoint gets an IPv6 socket.
					if (state != 0)
					{
						connector = new SocketConnector();
						connector.endPoint = endPoint;
						bound = false;
						connector.socket = new Socket(connector.endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					}
					try
					{
						blnua<qnfwx> connectAwaitable;
						blnua<qnfwx> connectAwaiter;
						if (state != 0)
						{
							// Example: port 990 binds local port 989. Port 2121 is not below 1024,
							// so no bind is done and the system picks the local port.
							if (session.controlChannel.buwbq.Port < 1024)
							{
								connector.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
								connector.socket.Bind(new IPEndPoint(session.controlChannel.buwbq.Address, session.controlChannel.buwbq.Port - 1));
							}
							// bound is set only after the bind step, so the catch can log a bind
							// failure differently from a connect failure.
							bound = true;
							// The connect is cancellable through cancellationToken. Cancellation
							// surfaces as an exception and is handled in the catch below.
							connectAwaitable = xheww.jfhgr(ukqfe.mojpf(pcbzm.fhchz(new Action<AsyncCallback>(connector.BeginConnect), new Func<IAsyncResult, qnfwx>(connector.EndConnect)), cancellationToken), false);
							connectAwaiter = connectAwaitable.dgasj();
							if (!connectAwaiter.izdip)
							{
								state = (this.state = 0);
								pendingAwaiter = connectAwaiter;
								builder.qbskn(ref connectAwaiter, ref this);
								return;
							}
						}
						else
						{
							connectAwaiter = pendingAwaiter;
							pendingAwaiter = default(blnua<qnfwx>);
							state = (this.state = -1);
						}
						// nocsi rethrows a failed or canceled connect here, and the catch below
						// handles it.
						connectAwaiter.nocsi();
						connector.socket.NoDelay = true;
						result = connector.socket;
					}
					catch (Exception ex)
					{
						// The connector is closed before logging on every failure path, so no
						// half-open socket is left.
						FtpSessionHandler.RunIgnoringErrors(connector.Close);
						if (FtpExtensions.IsCancellation(ex))
						{
							session.LogDebug("Attempt to establish data connection was canceled.");
						}
						else if (pixba.jgahj(session.log, LogLevel.Info))
						{
							if (bound)
							{
								session.LogInfo("Cannot open data connection to {0} due to: {1}", connector.endPoint, FtpExtensions.ToShortString(ex));
							}
							else
							{
								session.LogInfo("Cannot bind socket for data connection to {0} due to: {1}", connector.endPoint, FtpExtensions.ToShortString(ex));
							}
						}
						// Failures end in a null result instead of an exception, so callers must
						// check for null.
						result = null;
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					// connector is dropped on both exits so the finished struct holds no socket
					// reference.
					connector = null;
					builder.gtxnv(exception);
					return;
				}
				this.state = -2;
				connector = null;
				builder.pysru(result);
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.ocyib(stateMachine);
			}
		}

		/// <summary>
		/// Wraps socket in a new drofv and stores it as session.dataConnection. Without secure it
		/// is returned as is. With secure, ibdlj is run with session.certificates. When
		/// FtpDataRequireResumedSession is set, the resulting TLS session is then checked against
		/// the control channel. A refused check or failure returns a prepared failure result after
		/// myfrl closes the connection.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct CreateDataConnectionStateMachine : njeeu
		{
			public int state;

			public zdtqd<DataConnectionResult> builder;

			public FtpSessionHandler owner;

			public Socket socket;

			public bool secure;

			public CancellationToken cancellationToken;

			private bool secured;

			private object caughtException;

			private int shxhy;

			private DataConnectionResult failureResult;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				egtua awaitable;
				egtua awaiter;
				DataConnectionResult result;
				try
				{
					if (state < 0)
					{
						// The wrapper is created only on first entry, so resumed runs keep working
						// with the same dataConnection.
						session.dataConnection = new drofv(socket, secure, session.settings, true, session.timeouts, session.log, cancellationToken);
					}
					// Without secure the wrapped connection is returned as is, with no TLS
					// handshake.
					if (!secure)
					{
						result = session.dataConnection;
					}
					else
					{
						if (state < 0)
						{
							secured = false;
							caughtException = null;
							// shxhy is 1 when failureResult should be returned, and 0 otherwise.
							shxhy = 0;
						}
						if (state != 1)
						{
							try
							{
								try
								{
									if (state != 0)
									{
										awaitable = xheww.dgvyf(session.dataConnection.ibdlj(session.certificates), false);
										awaiter = awaitable.digmv();
										if (!awaiter.zleao)
										{
											state = (this.state = 0);
											pendingAwaiter = awaiter;
											builder.qbskn(ref awaiter, ref this);
											return;
										}
									}
									else
									{
										awaiter = pendingAwaiter;
										pendingAwaiter = default(egtua);
										state = (this.state = -1);
									}
									awaiter.mflqe();
									bool accepted = true;
									// With FtpDataRequireResumedSession set, a missing TLS session
									// is refused. On TLS 1.3 the value reached through iwwqn,
									// rvedq, liroy and myktu must equal controlChannel.juiby.
									if (session.settings.FtpDataRequireResumedSession)
									{
										TlsSession tlsSession = session.dataConnection.fvzjt;
										if (tlsSession == null)
										{
											session.LogInfo("Closing data connection (TLS session resumption required - either invalid or none resumption data received).");
											failureResult = resumptionRequiredResponse;
											accepted = false;
										}
										else if (session.controlChannel.xesyg?.Protocol == TlsProtocol.TLS13)
										{
											if (tlsSession.iwwqn.rvedq(null)?.liroy?.myktu != session.controlChannel.juiby)
											{
												session.LogInfo("Closing data connection (TLS session resumed with unexpected PSK session ticket).");
												failureResult = resumptionFailedResponse;
												accepted = false;
											}
										}
										else if (tlsSession.kqgce != null && session.controlChannel.fvzjt?.kqgce != null && !tlsSession.kqgce.Equals(session.controlChannel.fvzjt.kqgce, StringComparison.Ordinal))
										{
											session.LogInfo("Closing data connection (TLS session resumption required - either invalid or none resumption data received).");
											failureResult = resumptionRequiredResponse;
											accepted = false;
										}
									}
									if (accepted)
									{
										secured = true;
									}
									else
									{
										shxhy = 1;
									}
								}
								catch (Exception ex)
								{
									// A TaskCanceledException is logged at debug level, and any
									// other failure through LogFailure. Both then set a failure
									// result.
									if (ex is TaskCanceledException)
									{
										session.LogDebug("Attempt to secure data connection was canceled.");
									}
									else
									{
										session.LogFailure("Cannot secure data connection due to: {0}", ex, true);
									}
									// The failure reply chosen depends on IsDataTimeout(), which
									// separates the timed-out case from other failures.
									cvrzp failure = (session.IsDataTimeout() ? secureDataTimedOutResponse : cannotSecureDataResponse);
									failureResult = failure;
									shxhy = 1;
								}
							}
							catch (Exception ex2)
							{
								caughtException = ex2;
							}
							// A refused or failed handshake closes the data connection before the
							// result is returned. An exception caught in the outer handler is held
							// in caughtException and rethrown only after this close finishes.
							if (!secured)
							{
								awaitable = xheww.dgvyf(session.myfrl(false), false);
								awaiter = awaitable.digmv();
								if (!awaiter.zleao)
								{
									state = (this.state = 1);
									pendingAwaiter = awaiter;
									builder.qbskn(ref awaiter, ref this);
									return;
								}
								awaiter.mflqe();
							}
						}
						else
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(egtua);
							state = (this.state = -1);
							awaiter.mflqe();
						}
						Exception captured = caughtException as Exception;
						if (captured != null)
						{
							throw captured;
						}
						// A refused or failed handshake returns failureResult. Success clears the
						// working fields and returns the secured dataConnection.
						if (shxhy == 1)
						{
							result = failureResult;
						}
						else
						{
							caughtException = null;
							failureResult = default(DataConnectionResult);
							result = session.dataConnection;
						}
					}
				}
				catch (Exception exception)
				{
					this.state = -2;
					builder.gtxnv(exception);
					return;
				}
				this.state = -2;
				builder.pysru(result);
			}

			[DebuggerHidden]
			void njeeu.udsqy(njeeu stateMachine)
			{
				builder.ocyib(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct CloseDataChannelStateMachine : njeeu
		{
			/// <summary>
			/// State 0 resumes after yngoa and state 1 resumes after myfrl. Any other state starts
			/// with yngoa.
			/// </summary>
			public int state;

			public kvihs builder;

			public FtpSessionHandler owner;

			private egtua pendingAwaiter;

			void njeeu.xzibe()
			{
				int state = this.state;
				FtpSessionHandler session = owner;
				try
				{
					try
					{
						egtua awaitable;
						egtua awaiter;
						if (state != 1)
						{
							if (state != 0)
							{
								// yngoa(false) is awaited before myfrl(false), in that order.
								// ClearRestartAndTiming() runs once both are done, or after a
								// failure, but never while suspended.
								awaitable = xheww.dgvyf(session.yngoa(false), false);
								awaiter = awaitable.digmv();
								if (!awaiter.zleao)
								{
									state = (this.state = 0);
									pendingAwaiter = awaiter;
									builder.bjqro(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(egtua);
								state = (this.state = -1);
							}
							awaiter.mflqe();
							// myfrl is started only after yngoa has completed without throwing. A
							// failure in yngoa skips it and goes straight to the finally.
							awaitable = xheww.dgvyf(session.myfrl(false), false);
							awaiter = awaitable.digmv();
							if (!awaiter.zleao)
							{
								state = (this.state = 1);
								pendingAwaiter = awaiter;
								builder.bjqro(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(egtua);
							state = (this.state = -1);
						}
						awaiter.mflqe();
					}
					finally
					{
						if (state < 0)
						{
							session.ClearRestartAndTiming();
						}
					}
				}
				catch (Exception exception)
				{
					// The machine is marked -2 before ecaro reports the failure, which matches the
					// success path through cikrj.
					this.state = -2;
					builder.ecaro(exception);
					return;
				}
				this.state = -2;
				builder.cikrj();
			}
		}
	}
}

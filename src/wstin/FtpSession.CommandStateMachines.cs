/*
 * Implements the FTP commands ACCT, SYST, OPTS, CDUP, CWD, PWD, MKD, RMD, RNFR and RNTO as
 * hand-written asynchronous state machines nested in FtpSession. Each struct carries the session
 * and any command argument. MoveNext runs forward until a reply task is not yet complete. It then
 * stores a state number and the pending awaiter, registers itself with the builder, and returns;
 * on resumption it picks the awaiter back up and finishes. The handlers share session fields:
 * login progress, current directory, encodings, requested MLST facts and the pending rename
 * source. RNTO relies on RNFR having filled that rename source first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Rebex;
using Rebex.IO;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class FtpSession : IServerSession, IOutgoingChannel, IChannelInfo, IDisposable
	{
		/// <summary>
		/// ACCT handling. It rejects with 501 when already logged in or when the login step is not
		/// CodeExpected. Otherwise it passes the argument to login.CodeVerifier and answers 230 or
		/// 530. Only that verification branch resets the login on failure and returns the session
		/// to Running.
		/// </summary>
		private struct AcctStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Negative on entry means a fresh run, 0–4 mark which await is being resumed, and -2
			/// means finished.
			/// </summary>
			public int state;

			/// <summary>
			/// Completes the Task handed to the caller, through SetResult or SetException.
			/// </summary>
			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			/// <summary>
			/// Awaiter of the verifier's bool? result, kept while state is 2.
			/// </summary>
			private ConfiguredTaskAwaitable<bool?>.ConfiguredTaskAwaiter pendingCheck;

			/// <summary>
			/// Set only after the 230 reply has completed; the finally block uses it to decide
			/// whether to reset the login.
			/// </summary>
			private bool loginCompleted;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					// States 0 and 1 resume after one of the two 501 rejections, and nothing
					// follows them but completion.
					if (state == 0 || state == 1)
					{
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
					}
					else if (state < 0 && session.login.IsLoggedIn)
					{
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = session.SendResponseAsync("501 Disconnect first to re-login.").ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							state = 0;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
						awaiter.GetResult();
					}
					else if (state < 0 && session.login.Step != LoginStep.CodeExpected)
					{
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = session.SendResponseAsync("501 Unable to accept 'ACCT' in the current state. Send 'USER' first.").ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							state = 1;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
						awaiter.GetResult();
					}
					else
					{
						// Cleared only on a fresh run, so a value set before suspending survives
						// into the resumed pass.
						if (state < 0)
						{
							loginCompleted = false;
						}
						try
						{
							// State 3 resumes after the 230 reply and state 4 after the 530 reply.
							// Success is recorded only if the 230 send finishes without throwing.
							if (state == 3 || state == 4)
							{
								bool loggedIn = state == 3;
								ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = pendingAwaiter;
								pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
								state = -1;
								awaiter.GetResult();
								if (loggedIn)
								{
									loginCompleted = true;
								}
							}
							else
							{
								ConfiguredTaskAwaitable<bool?>.ConfiguredTaskAwaiter checkAwaiter;
								if (state == 2)
								{
									checkAwaiter = pendingCheck;
									pendingCheck = default(ConfiguredTaskAwaitable<bool?>.ConfiguredTaskAwaiter);
									state = -1;
								}
								else
								{
									checkAwaiter = session.login.CodeVerifier(argument).ConfigureAwait(false).GetAwaiter();
									if (!checkAwaiter.IsCompleted)
									{
										state = 2;
										pendingCheck = checkAwaiter;
										builder.AwaitUnsafeOnCompleted(ref checkAwaiter, ref this);
										return;
									}
								}
								// Only true counts as accepted; both false and null take the 530
								// path.
								if (checkAwaiter.GetResult() == true)
								{
									// CompleteCode runs before the 230 reply is sent. If that send
									// throws, loginCompleted stays false and the finally block
									// calls Reset, so the login is rolled back.
									session.login.CompleteCode();
									ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = session.SendResponseAsync("230", session.login.SuccessMessage).ConfigureAwait(false).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 3;
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									awaiter.GetResult();
									loginCompleted = true;
								}
								else
								{
									ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = session.SendResponseAsync("530", session.login.RejectionMessage).ConfigureAwait(false).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 4;
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									awaiter.GetResult();
								}
							}
						}
						finally
						{
							// While suspending, state holds 2, 3 or 4, so the cleanup is skipped
							// and runs on the final pass instead. For example, a pending verifier
							// sets state 2 and skips the cleanup; on resume state is -1 and the
							// cleanup runs.
							if (state < 0)
							{
								if (!loginCompleted)
								{
									session.login.Reset();
								}
								session.TrySetState(FtpState.Running);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception from a verifier or send ends the machine and faults the
					// returned Task.
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			/// <summary>
			/// Forwards to the builder so it can keep the boxed copy of this struct that it
			/// resumes.
			/// </summary>
			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// SYST handling: replies 215 with the configured ShellSystemType, or "UNIX Type: L8" when
		/// that setting is null or empty.
		/// </summary>
		private struct SystStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// Both states resume the single reply; the number only records which branch
					// produced it.
					if (state == 0 || state == 1)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
					}
					else
					{
						string systemType = session.settings.ShellSystemType;
						int replyState;
						if (string.IsNullOrEmpty(systemType))
						{
							awaiter = session.SendResponseAsync("215 UNIX Type: L8").ConfigureAwait(false).GetAwaiter();
							replyState = 0;
						}
						else
						{
							// The type text is passed as a format argument rather than
							// concatenated into the reply.
							awaiter = session.SendReplyAsync("215 {0}", systemType).ConfigureAwait(false).GetAwaiter();
							replyState = 1;
						}
						if (!awaiter.IsCompleted)
						{
							state = replyState;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// OPTS handling. The text is split at the first space into an upper-cased option name and
		/// a raw argument. The command then switches the UTF-8 encoding, sets the MLST facts, or
		/// rejects the option.
		/// </summary>
		private struct OptsStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public string optionText;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// States 0–6 all resume one reply the same way; the distinct numbers only say
					// which reply it was.
					if (state >= 0)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
					}
					else
					{
						// "utf8 on" gives option "UTF8" and argument "on". "MLST size;type;" gives
						// option "MLST" and argument "size;type;". With no space, the whole text
						// is the option and the argument is empty. A leading space gives an empty
						// option.
						int index = optionText.IndexOf(' ');
						string option;
						string argument;
						if (index >= 0)
						{
							option = optionText.Substring(0, index).ToUpperInvariant();
							argument = optionText.Substring(index + 1);
						}
						else
						{
							option = optionText.ToUpperInvariant();
							argument = "";
						}
						int replyState;
						switch (option)
						{
							case "UTF8":
							case "UTF-8":
								// An empty argument counts as ON, so a bare "OPTS UTF8" enables
								// UTF-8.
								if (StringUtil.EqualsIgnoreCase(argument, "ON") || argument == "")
								{
									// The reader and writer are switched together before the reply
									// is sent, so the next command is already read as UTF-8.
									session.commandReader.Encoding = session.responseWriter.Encoding = EncodingTools.UTF8;
									awaiter = session.SendResponseAsync("200 Enabled UTF-8 encoding.").ConfigureAwait(false).GetAwaiter();
									replyState = 0;
								}
								else if (StringUtil.EqualsIgnoreCase(argument, "OFF"))
								{
									// OFF restores the configured FtpEncoding. If that encoding is
									// itself UTF-8, nothing changes in effect and 202 is answered
									// instead of 200.
									session.commandReader.Encoding = session.responseWriter.Encoding = session.settings.FtpEncoding;
									if (EncodingTools.IsUtf8(session.commandReader.Encoding))
									{
										awaiter = session.SendResponseAsync("202 Cannot disable UTF-8 encoding.").ConfigureAwait(false).GetAwaiter();
										replyState = 1;
									}
									else
									{
										awaiter = session.SendResponseAsync("200 Disabled UTF-8 encoding.").ConfigureAwait(false).GetAwaiter();
										replyState = 2;
									}
								}
								else
								{
									awaiter = session.SendReplyAsync("501 Invalid options for '{0}'.", option).ConfigureAwait(false).GetAwaiter();
									replyState = 3;
								}
								break;
							case "MLST":
								// Replaces the session's requested facts with those parsed from
								// the argument. The reply reports the resulting set through
								// GetOptionsResponse.
								session.dataState.RequestedFacts = MlstFacts.ParseFacts(argument);
								awaiter = session.SendReplyAsync("200 {0}", MlstFacts.GetOptionsResponse(session.dataState.RequestedFacts)).ConfigureAwait(false).GetAwaiter();
								replyState = 4;
								break;
							default:
								// An empty option name comes from empty OPTS text or text that
								// starts with a space.
								if (option.Length == 0)
								{
									awaiter = session.SendResponseAsync("501 Invalid number of arguments.").ConfigureAwait(false).GetAwaiter();
									replyState = 5;
								}
								else
								{
									// Any other non-empty option name is echoed back in a 500
									// reply.
									awaiter = session.SendReplyAsync("500 'OPTS {0}' not implemented.", option).ConfigureAwait(false).GetAwaiter();
									replyState = 6;
								}
								break;
						}
						if (!awaiter.IsCompleted)
						{
							state = replyState;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// CDUP handling. It resolves ".." against the current directory through pathSemantics and
		/// replies 250. No file-system lookup is made, unlike CWD.
		/// </summary>
		private struct CdupStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// Any state other than 0 is a fresh run; state 0 resumes after the 250 reply.
					if (state != 0)
					{
						// The directory is updated before the reply, so a failing send still
						// leaves the session in the parent directory.
						session.currentDirectory = session.pathSemantics.Resolve(session.currentDirectory, "..");
						awaiter = session.SendReplyAsync("250 Directory changed to \"{0}\".", FtpExtensions.EscapePath(session.currentDirectory)).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							state = 0;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// CWD handling. It resolves the argument against the current directory and looks it up
		/// with GetItemInfo. A null result or a non-directory gets 550; otherwise the directory
		/// changes and 250 is answered.
		/// </summary>
		private struct CwdStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// State 0 resumes after the 250 reply and state 1 after the 550; both only
					// finish.
					if (state == 0 || state == 1)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
					}
					else
					{
						string path = session.ResolvePath(session.currentDirectory, argument);
						ItemInfo directoryInfo = session.fileSystem.GetItemInfo(path);
						int replyState;
						if (directoryInfo == null || directoryInfo.Type != ItemType.Directory)
						{
							awaiter = session.SendResponseAsync("550 No such directory.").ConfigureAwait(false).GetAwaiter();
							replyState = 1;
						}
						else
						{
							// currentDirectory changes only on this branch, so a failed CWD leaves
							// it as it was.
							session.currentDirectory = path;
							awaiter = session.SendReplyAsync("250 Directory changed to \"{0}\".", FtpExtensions.EscapePath(path)).ConfigureAwait(false).GetAwaiter();
							replyState = 0;
						}
						if (!awaiter.IsCompleted)
						{
							state = replyState;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// PWD handling: replies 257 with the current directory, passed through
		/// FtpExtensions.EscapePath because it is embedded between quotes.
		/// </summary>
		private struct PwdStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					if (state != 0)
					{
						awaiter = session.SendReplyAsync("257 \"{0}\" is current directory.", FtpExtensions.EscapePath(session.currentDirectory)).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							state = 0;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// MKD handling. It resolves the argument, creates the directory and replies 257. A
		/// VirtualFileSystemException becomes a 550 reply carrying its message, while other
		/// exceptions fault the Task.
		/// </summary>
		private struct MkdStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			/// <summary>
			/// caughtError and errorFlag carry the caught exception past the catch block, so the
			/// 550 reply is sent and awaited after the try ends.
			/// </summary>
			private object caughtError;

			private int errorFlag;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// State 1 resumes after the 550 reply. State 0 re-enters the try, so
					// completion of the 257 reply is observed under the same catch.
					if (state == 1)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
					}
					else
					{
						string path = null;
						// The path is computed only on a fresh run; resuming at state 0 leaves it
						// null, and nothing on that path reads it.
						if (state != 0)
						{
							path = session.ResolvePath(session.currentDirectory, argument);
							errorFlag = 0;
						}
						try
						{
							if (state != 0)
							{
								session.fileSystem.CreateDirectory(path);
								awaiter = session.SendReplyAsync("257 \"{0}\" directory created.", FtpExtensions.EscapePath(path)).ConfigureAwait(false).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									state = 0;
									pendingAwaiter = awaiter;
									builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
								state = -1;
							}
							awaiter.GetResult();
						}
						catch (VirtualFileSystemException error)
						{
							caughtError = error;
							errorFlag = 1;
						}
						if (errorFlag == 1)
						{
							VirtualFileSystemException failure = (VirtualFileSystemException)caughtError;
							awaiter = session.SendReplyAsync("550 {0}", failure.Message).ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 1;
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
					}
					// Drops the stored exception reference before completing.
					caughtError = null;
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// RMD handling. It refuses the root with 550. Otherwise it deletes the resolved directory
		/// and replies 250. File-system errors are mapped to 550 texts by their error code.
		/// </summary>
		private struct RmdStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			/// <summary>
			/// Kept in a field across suspension and cleared on both completion paths.
			/// </summary>
			private string resolvedPath;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			private object caughtError;

			private int errorFlag;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// States 0 and 2 resume after a final 550 reply; state 1 resumes inside the
					// try after the 250 reply.
					if (state == 0 || state == 2)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
					}
					else
					{
						if (state != 1)
						{
							resolvedPath = session.ResolvePath(session.currentDirectory, argument);
						}
						// The test is an exact string comparison, so only a path that resolves to
						// exactly "/" is refused here.
						if (state != 1 && resolvedPath == "/")
						{
							awaiter = session.SendResponseAsync("550 Cannot remove root directory.").ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 0;
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
						else
						{
							// errorFlag is reset only on a fresh run, so resuming at state 1 keeps
							// the value it had.
							if (state != 1)
							{
								errorFlag = 0;
							}
							try
							{
								if (state != 1)
								{
									session.fileSystem.DeleteDirectory(resolvedPath);
									awaiter = session.SendResponseAsync("250 Directory removed successfully.").ConfigureAwait(false).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 1;
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
								}
								else
								{
									awaiter = pendingAwaiter;
									pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
									state = -1;
								}
								awaiter.GetResult();
							}
							catch (VirtualFileSystemException error)
							{
								caughtError = error;
								errorFlag = 1;
							}
							if (errorFlag == 1)
							{
								VirtualFileSystemException failure = (VirtualFileSystemException)caughtError;
								FileSystemErrorCode code = failure.ErrorCode;
								string reply;
								// Not-found, not-a-directory and invalid-path codes share one
								// reply. For example, removing a non-empty "/a" gives "550
								// Directory is not empty.", while other codes forward the
								// exception message.
								if (code == FileSystemErrorCode.DirectoryNotFound || code == FileSystemErrorCode.NotADirectory || code == FileSystemErrorCode.InvalidPath)
								{
									reply = "550 No such directory.";
								}
								else if (code == FileSystemErrorCode.DirectoryNotEmpty)
								{
									reply = "550 Directory is not empty.";
								}
								else
								{
									reply = "550 " + failure.Message;
								}
								awaiter = session.SendResponseAsync(reply).ConfigureAwait(false).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									state = 2;
									pendingAwaiter = awaiter;
									builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
								awaiter.GetResult();
							}
						}
					}
					caughtError = null;
				}
				catch (Exception ex)
				{
					state = -2;
					// The path is cleared on failure as well as on success.
					resolvedPath = null;
					builder.SetException(ex);
					return;
				}
				state = -2;
				resolvedPath = null;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// RNFR handling. It looks up the resolved path: a missing item gets NoSuchFileReply, and
		/// an item that is neither file nor directory gets 550. Otherwise it stores the item and
		/// path on the session, replies 350 and switches the session to WaitingForRNTO.
		/// </summary>
		private struct RnfrStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// States 0 and 2 resume after a rejection. State 1 resumes after the 350 reply
					// and must still perform the state switch.
					if (state == 0 || state == 2)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
					}
					else if (state == 1)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
						// The switch to WaitingForRNTO happens only after the 350 send completes;
						// if the send throws, the rename source fields stay set without the
						// switch.
						session.TrySetState(FtpState.WaitingForRNTO);
					}
					else
					{
						string path = session.ResolvePath(session.currentDirectory, argument);
						ItemInfo directoryInfo = session.fileSystem.GetItemInfo(path);
						if (directoryInfo == null)
						{
							awaiter = session.SendResponseAsync(NoSuchFileReply).ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 2;
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
						else if (directoryInfo.Type != ItemType.File && directoryInfo.Type != ItemType.Directory)
						{
							awaiter = session.SendResponseAsync("550 Unable to rename the specified item.").ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 0;
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
						else
						{
							// Stored before the reply so that RNTO can read them.
							session.renameFromItem = directoryInfo;
							session.renameFromPath = path;
							// Gives "350 Directory exists..." or "350 File exists..." depending on
							// the item type.
							string kind = ((directoryInfo.Type == ItemType.Directory) ? "Directory" : "File");
							awaiter = session.SendReplyAsync("350 {0} exists, ready for destination name.", kind).ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 1;
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
							session.TrySetState(FtpState.WaitingForRNTO);
						}
					}
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// RNTO handling. Without a stored rename source it answers ExpectedRnfrReply. If the
		/// resolved target does not exist it moves the item and replies 250; if the target exists
		/// it replies 553. The finally block then clears the rename source and returns the session
		/// to Running.
		/// </summary>
		private struct RntoStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					if (state == 0)
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						state = -1;
						awaiter.GetResult();
					}
					else if (state != 1 && state != 2 && (session.renameFromItem == null || session.renameFromPath == null))
					{
						// This early rejection lies outside the try, so it leaves the session
						// state and rename fields untouched.
						awaiter = session.SendResponseAsync(ExpectedRnfrReply).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							state = 0;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
						awaiter.GetResult();
					}
					else
					{
						try
						{
							if (state == 1 || state == 2)
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
								state = -1;
								awaiter.GetResult();
							}
							else
							{
								string path = session.ResolvePath(session.currentDirectory, argument);
								// The target must not already exist. For example, after RNFR
								// /a.txt, an RNTO /b.txt while /b.txt is present answers 553 and
								// moves nothing.
								if (session.fileSystem.GetItemInfo(path) == null)
								{
									session.fileSystem.MoveItem(session.renameFromPath, path);
									// The kind comes from the item captured at RNFR time, not from
									// a fresh lookup.
									string kind = ((session.renameFromItem.Type == ItemType.Directory) ? "Directory" : "File");
									awaiter = session.SendReplyAsync("250 {0} renamed successfully.", kind).ConfigureAwait(false).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 1;
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									awaiter.GetResult();
								}
								else
								{
									awaiter = session.SendResponseAsync("553 Target already exists.").ConfigureAwait(false).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 2;
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									awaiter.GetResult();
								}
							}
						}
						finally
						{
							// Runs only when not suspended. It covers success, 553, and exceptions
							// from MoveItem or the send, so every finished RNTO requires a new
							// RNFR before another rename.
							if (state < 0)
							{
								session.renameFromItem = null;
								session.renameFromPath = null;
								session.TrySetState(FtpState.Running);
							}
						}
					}
				}
				catch (Exception ex)
				{
					state = -2;
					builder.SetException(ex);
					return;
				}
				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}
	}
}

/*
 * Server side of one SSH channel. The constructor takes the channel IDs, window sizes and a packet
 * size cap from the open and confirmation messages. ProcessPacket dispatches each incoming channel
 * message, while Send, EndOfFile and Close write outgoing messages through one reused
 * ChannelPacket. A shell, exec or subsystem request creates an ISubsystem through
 * SshConnectionService and starts it. Received data goes to that subsystem, and AdjustWindow then
 * grants the peer more window from the subsystem's free input space. Flags in the state field,
 * guarded by syncRoot, decide which messages may be sent or accepted.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;

namespace obdevio
{
	// Represents a single channel within a ssh session and moves its data back and forth.
	internal class SshChannel : hetrp, IOutgoingChannel
	{
		private enum ChannelMode
		{
			Default,
			Alternate
		}

		/// <summary>
		/// One reusable outgoing message bound to the remote channel ID. Each SetRequest,
		/// SetMessage or SetData call picks its kind and payload. Callers hold a lock on the
		/// instance from the Set call until the session has taken it, because the next Set
		/// overwrites the fields.
		/// </summary>
		private class ChannelPacket : dgyov
		{
			private readonly int remoteChannelId;

			private qbonv request;

			private int dataType;

			private byte[] data;

			private int offset;

			private int count;

			/// <summary>
			/// Writes the remote channel ID first. Then it writes either the request's own body, or
			/// for data the optional type code and the bytes. A plain message set by SetMessage
			/// writes only the ID.
			/// </summary>
			protected override void vyoiz(nkeyj writer)
			{
				writer.nobss(remoteChannelId);
				if (request != null)
				{
					request.zqdfj(writer);
					return;
				}
				if (data != null)
				{
					// A type of -1 marks ordinary data, which has no type field. Any other value
					// is written before the bytes.
					if (dataType != -1)
					{
						writer.nobss(dataType);
					}
					writer.neqmb(data, offset, count);
				}
			}

			public ChannelPacket(int remoteId)
				: base((elgps)0)
			{
				remoteChannelId = remoteId;
			}

			public void SetRequest(qbonv channelRequest)
			{
				request = channelRequest;
				data = null;
				// gizzc holds the message kind that the base constructor also takes; for a request
				// the kind comes from the request object.
				gizzc = channelRequest.tqapu;
			}

			public void SetMessage(elgps messageType)
			{
				request = null;
				data = null;
				gizzc = messageType;
			}

			/// <summary>
			/// Checks the range first, then keeps a reference to the caller's buffer. Type -1
			/// selects kind wfsyy and anything else selects ntlrp, which matches ProcessPacket
			/// reading an extra integer only for ntlrp.
			/// </summary>
			public void SetData(int type, byte[] buffer, int bufferOffset, int length)
			{
				jmlxy.eecxe(buffer, bufferOffset, length);
				request = null;
				dataType = type;
				data = buffer;
				offset = bufferOffset;
				count = length;
				if (type == -1)
				{
					gizzc = elgps.wfsyy;
				}
				else
				{
					gizzc = elgps.ntlrp;
				}
			}

			/// <summary>
			/// True for plain messages, for data and for any request that is not a kmxvh. For a
			/// kmxvh request it follows that request's nveir, the same flag ProcessPacket passes on
			/// as wantReply.
			/// </summary>
			public override bool zfedy
			{
				get
				{
					if (request == null)
					{
						return true;
					}
					if (!(request is kmxvh channelRequest))
					{
						return true;
					}
					return channelRequest.nveir;
				}
			}
		}

		private readonly int localChannelId;

		private readonly int remoteChannelId;

		private readonly ChannelPacket packet;

		private readonly shvsa sshSession;

		private readonly SshConnectionService connectionService;

		private readonly DateTime createdAt;

		/// <summary>
		/// Largest data chunk per message: the peer's announced value clamped to the range
		/// 256..32768.
		/// </summary>
		private readonly uint maxPacketSize;

		/// <summary>
		/// Bytes the peer may still send to us. Each received data message lowers it and
		/// AdjustWindow raises it.
		/// </summary>
		private long localWindow;

		/// <summary>
		/// Bytes this side may still send. Send consumes it, and a waxhq message adds to it up to
		/// uint.MaxValue.
		/// </summary>
		private long remoteWindow;

		private long bytesReceived;

		private long bytesSent;

		/// <summary>
		/// Bit flags. ptibu is set once a subsystem has started, ljyal after our EOF and lvvuy
		/// after our close. bpjnx is set after the peer's EOF, pitce after the peer's close, and
		/// ggicc after Terminate.
		/// </summary>
		private cwxcz state;

		private ISubsystem subsystem;

		private string terminalType;

		private int terminalColumns;

		private int terminalRows;

		private object syncRoot = new object();

		public int LocalChannelId => localChannelId;

		public int RemoteChannelId => remoteChannelId;

		/// <summary>
		/// True once the peer has sent its close message, whether or not this side has closed.
		/// </summary>
		bool IOutgoingChannel.Closing => (state & cwxcz.pitce) == cwxcz.pitce;

		int IOutgoingChannel.Id => localChannelId;

		string hetrp.bsyqb
		{
			get
			{
				if (subsystem == null)
				{
					return "none";
				}
				return subsystem.Name;
			}
		}

		ISubsystem hetrp.gdzzb => subsystem;

		DateTime hetrp.pwmdz => createdAt;

		long hetrp.thbji => bytesReceived;

		long hetrp.xydyz => bytesSent;

		string IOutgoingChannel.RemoteSoftwareIdentifier => sshSession.RemoteSoftwareIdentifier;

		/// <summary>
		/// localOpen tells which message came from this side. When it is true, open carries the
		/// local ID and window and confirmation carries the peer's; otherwise the roles swap.
		/// Example: a peer packet size of 100 becomes 256, and 65536 becomes 32768.
		/// </summary>
		internal SshChannel(shvsa session, SshConnectionService service, zcgzr open, nuulc confirmation, bool localOpen)
		{
			createdAt = DateTime.Now.ToUniversalTime();
			if (localOpen)
			{
				remoteChannelId = confirmation.zkggl;
				remoteWindow = confirmation.wlujz;
				localChannelId = open.ubilk;
				localWindow = open.ufzvk;
				maxPacketSize = Math.Min(32768u, Math.Max(confirmation.ihctl, 256u));
			}
			else
			{
				remoteChannelId = open.ubilk;
				remoteWindow = open.ufzvk;
				localChannelId = confirmation.zkggl;
				localWindow = confirmation.wlujz;
				maxPacketSize = Math.Min(32768u, Math.Max(open.cdgsu, 256u));
			}
			packet = new ChannelPacket(remoteChannelId);
			sshSession = session;
			connectionService = service;
		}

		/// <summary>
		/// Sends the optional exit-status request and then the close message, at most once. It does
		/// nothing after an earlier Close or after Terminate. Holding syncRoot makes a second
		/// caller wait and then see the lvvuy flag.
		/// </summary>
		public void Close(int? exitCode)
		{
			lock (syncRoot)
			{
				if ((state & cwxcz.lvvuy) == cwxcz.lvvuy)
				{
					return;
				}
				if ((state & cwxcz.ggicc) == cwxcz.ggicc)
				{
					return;
				}
				state |= cwxcz.lvvuy;
				if (exitCode.HasValue)
				{
					SendRequest(new kmxvh("exit-status", exitCode.Value));
				}
				SendMessage(elgps.yofbl);
			}
		}

		/// <summary>
		/// Sends EOF once. After that, Send throws, because it refuses to send while ljyal is set.
		/// </summary>
		public void EndOfFile()
		{
			lock (syncRoot)
			{
				if ((state & cwxcz.ljyal) == cwxcz.ljyal)
				{
					return;
				}
				if ((state & cwxcz.ggicc) == cwxcz.ggicc)
				{
					return;
				}
				state |= cwxcz.ljyal;
				SendMessage(elgps.tsfox);
			}
		}

		/// <summary>
		/// Splits the buffer into chunks no larger than maxPacketSize or the remote window and
		/// returns how many bytes went out. When the window is empty it returns a short count, and
		/// the caller must retry later. After Terminate it reports the whole remainder as sent.
		/// Example: count 50000, maxPacketSize 32768 and remoteWindow 40000 send 32768 and then
		/// 7232, and return 40000.
		/// </summary>
		public int Send(int type, byte[] buffer, int offset, int count)
		{
			jmlxy.eecxe(buffer, offset, count);
			int sent = 0;
			while (count > 0)
			{
				int chunk;
				lock (syncRoot)
				{
					if ((state & cwxcz.ggicc) == cwxcz.ggicc)
					{
						return sent + count;
					}
					// Requires a started subsystem and no EOF sent yet. Otherwise it throws.
					if ((state & (cwxcz.ptibu | cwxcz.ljyal)) != cwxcz.ptibu)
					{
						throw new SshException(false, znfqx.nbsre, "Data cannot be sent in the current channel state.");
					}
					if (remoteWindow == 0L)
					{
						return sent;
					}
					chunk = (int)Math.Min(Math.Min(maxPacketSize, count), remoteWindow);
					// The window is reserved under syncRoot before the chunk is sent, so
					// concurrent senders cannot spend the same bytes.
					remoteWindow -= chunk;
				}
				// The chunk is written under the packet lock rather than syncRoot, so
				// ProcessPacket can take syncRoot for window updates meanwhile.
				lock (packet)
				{
					packet.SetData(type, buffer, offset, chunk);
					sshSession.iseau(packet);
				}
				sent += chunk;
				bytesSent += chunk;
				offset += chunk;
				count -= chunk;
			}
			return sent;
		}

		public int Send(byte[] buffer, int offset, int count)
		{
			return Send(-1, buffer, offset, count);
		}

		private void SendMessage(elgps messageType)
		{
			lock (packet)
			{
				packet.SetMessage(messageType);
				sshSession.iseau(packet);
			}
		}

		private void SendRequest(qbonv request)
		{
			lock (packet)
			{
				packet.SetRequest(request);
				sshSession.iseau(packet);
			}
		}

		private void ProcessData(byte[] buffer, int offset, int count)
		{
			subsystem.Process(buffer, offset, count);
			AdjustWindow();
		}

		/// <summary>
		/// Raises localWindow to the subsystem's free input space, but only once the window has
		/// fallen below half of that space, and tells the peer the difference. Example: free space
		/// 65536 and window 20000 send an increment of 45536, while a window of 40000 sends
		/// nothing. A window above the free space is left alone.
		/// </summary>
		public void AdjustWindow()
		{
			lock (syncRoot)
			{
				uint windowIncrement = 0u;
				int inputBufferRemainingSpace = subsystem.InputBufferRemainingSpace;
				if (inputBufferRemainingSpace >= localWindow && localWindow < inputBufferRemainingSpace / 2)
				{
					windowIncrement = (uint)(inputBufferRemainingSpace - localWindow);
					localWindow = inputBufferRemainingSpace;
				}
				if (windowIncrement > 0)
				{
					SendRequest(new sitks(windowIncrement));
				}
			}
		}

		/// <summary>
		/// Serves shell, exec and subsystem requests, and only on a fresh channel with no flags and
		/// no subsystem. Creation and Initialize run outside syncRoot. A null subsystem or an
		/// exception is logged and answered with oxmmg when a reply is wanted.
		/// </summary>
		private bool StartSubsystem(string subsystemName, string command, bool wantReply)
		{
			lock (syncRoot)
			{
				if (state != 0)
				{
					return false;
				}
				if (subsystem != null)
				{
					return false;
				}
			}
			bool result = false;
			string error;
			try
			{
				subsystem = connectionService.CreateSubsystem(subsystemName, command, out error);
				if (subsystem != null)
				{
					// Terminal type and size from an earlier pty-req are applied before
					// Initialize. Without one they stay null and zero.
					subsystem.SetTerminalInfo(terminalType, terminalColumns, terminalRows);
					subsystem.Initialize(this, command);
					result = true;
				}
			}
			catch (Exception ex)
			{
				error = ex.ToString();
			}
			if (!result)
			{
				sshSession.pqkri(LogLevel.Error, "Error while initializing subsystem ({0}{1}{2}): {3}", subsystemName, (command == null) ? "" : ", ", command, error);
				if (wantReply)
				{
					SendMessage(elgps.oxmmg);
				}
				return false;
			}
			lock (syncRoot)
			{
				// ptibu is set before the success reply goes out, so data the peer sends after
				// that reply passes the state check in ProcessPacket.
				state |= cwxcz.ptibu;
				subsystem.Start();
				AdjustWindow();
				if (wantReply)
				{
					SendMessage(elgps.mfizi);
				}
			}
			return true;
		}

		/// <summary>
		/// Binds an already created subsystem to a fresh channel, with no request from the peer and
		/// no reply sent. Returns false if the channel already has a subsystem or any state flag.
		/// </summary>
		internal bool AttachSubsystem(ISubsystem channelSubsystem)
		{
			if (channelSubsystem == null)
			{
				throw new ArgumentNullException("subsystem");
			}
			lock (syncRoot)
			{
				if (state != 0)
				{
					return false;
				}
				if (subsystem != null)
				{
					return false;
				}
			}
			subsystem = channelSubsystem;
			lock (syncRoot)
			{
				state |= cwxcz.ptibu;
				subsystem.Start();
				AdjustWindow();
			}
			return true;
		}

		/// <summary>
		/// Handles one incoming channel message, and any message after Terminate throws. Kinds not
		/// listed fall through to the end, which sends yqtnc with the packet's sequence number.
		/// </summary>
		internal void ProcessPacket(elgps messageType, nkeyj reader, int sequenceNumber)
		{
			if ((state & cwxcz.ggicc) == cwxcz.ggicc)
			{
				throw new SshException(true, znfqx.nbsre, "Received packet in an unsuitable channel state.");
			}
			switch (messageType)
			{
			case elgps.waxhq:
			{
				// The new total may not exceed uint.MaxValue; for example, a window of 4294967000
				// plus 1000 throws.
				uint windowIncrement = reader.abunc();
				lock (syncRoot)
				{
					remoteWindow += windowIncrement;
					if (remoteWindow > uint.MaxValue)
					{
						throw new SshException(true, znfqx.snapp, "Remote window size overflow.");
					}
				}
				return;
			}
			case elgps.ntlrp:
			case elgps.wfsyy:
			{
				// ntlrp messages carry an extra integer before the length, which is read and
				// ignored.
				if (messageType == elgps.ntlrp)
				{
					reader.strvm();
				}
				int length = reader.strvm();
				// Zero-length data is dropped before any state or window check.
				if (length == 0)
				{
					return;
				}
				lock (syncRoot)
				{
					// Data is accepted only after start and before the peer's EOF, and it may not
					// exceed the local window.
					if ((state & (cwxcz.ptibu | cwxcz.bpjnx)) != cwxcz.ptibu)
					{
						throw new SshException(true, znfqx.snapp, "Received data in an unsuitable channel state.");
					}
					if (length > localWindow)
					{
						throw new SshException(true, znfqx.snapp, "Received too much data, exceeding the local window size.");
					}
					localWindow -= length;
					bytesReceived += length;
				}
				// The subsystem reads straight from the reader's buffer at its current position,
				// and then the reader is advanced past the data.
				ProcessData(reader.nutnq(), reader.wnpwu, length);
				reader.vtxzy(length);
				return;
			}
			case elgps.tsfox:
				lock (syncRoot)
				{
					if ((state & cwxcz.bpjnx) == cwxcz.bpjnx)
					{
						throw new SshException(true, znfqx.snapp, "Received EOF in an unsuitable channel state.");
					}
					state |= cwxcz.bpjnx;
					// Without a subsystem, the peer's EOF closes the channel at once.
					if (subsystem == null)
					{
						Close(null);
						return;
					}
				}
				subsystem.EndOfFile();
				return;
			case elgps.yofbl:
				lock (syncRoot)
				{
					if ((state & cwxcz.pitce) == cwxcz.pitce)
					{
						throw new SshException(true, znfqx.snapp, "Received EOF in an unsuitable channel state.");
					}
					// The peer's close only sets the flag and shuts the subsystem down; no close
					// message is sent here.
					state |= cwxcz.pitce;
					if (subsystem == null)
					{
						return;
					}
				}
				subsystem.Shutdown();
				return;
			case elgps.euwkn:
			{
				kmxvh request = new kmxvh(reader);
				sshSession.pqkri(LogLevel.Debug, "Received SSH_MSG_CHANNEL_REQUEST: {0}('{1}').", request.promb, request.rufjf);
				// Unknown request names, and known ones whose handler declines, fall through and
				// send oxmmg when a reply is wanted.
				switch (request.promb)
				{
				case "shell":
					if (StartSubsystem(null, null, request.nveir))
					{
						return;
					}
					break;
				case "exec":
					if (StartSubsystem(null, request.rufjf, request.nveir))
					{
						return;
					}
					break;
				case "subsystem":
					if (StartSubsystem(request.rufjf, null, request.nveir))
					{
						return;
					}
					break;
				case "pty-req":
					// pty-req is honoured only before a subsystem exists and with a valid size. It
					// stores the terminal for StartSubsystem.
					if (subsystem == null && ReadTerminalSize(request))
					{
						terminalType = request.rufjf;
						if (request.nveir)
						{
							SendMessage(elgps.mfizi);
						}
						return;
					}
					break;
				case "window-change":
					// window-change needs an earlier pty-req, which sets terminalType, and it also
					// updates a running subsystem.
					if (terminalType != null && ReadTerminalSize(request))
					{
						if (subsystem != null)
						{
							subsystem.SetTerminalInfo(terminalType, terminalColumns, terminalRows);
						}
						if (request.nveir)
						{
							SendMessage(elgps.mfizi);
						}
						return;
					}
					break;
				}
				if (request.nveir)
				{
					SendMessage(elgps.oxmmg);
				}
				return;
			}
			case elgps.mfizi:
			case elgps.oxmmg:
				throw new SshException(true, znfqx.snapp, "Unexpected packet received.");
			}
			sshSession.iseau(new yqtnc(sequenceNumber));
		}

		/// <summary>
		/// Rows and columns must each lie in 2..999. For example, 80 by 1 is refused and the
		/// previous size stays.
		/// </summary>
		private bool ReadTerminalSize(kmxvh request)
		{
			int rows = request.nchvd;
			int columns = request.omdcu;
			if (rows < 2 || rows > 999 || columns < 2 || columns > 999)
			{
				return false;
			}
			terminalRows = rows;
			terminalColumns = columns;
			return true;
		}

		/// <summary>
		/// Marks the channel terminated without sending any message, then shuts down the subsystem
		/// outside the lock. biket calls it for every channel when the session shuts down.
		/// </summary>
		internal void Terminate()
		{
			lock (syncRoot)
			{
				state |= cwxcz.ggicc;
				if (subsystem == null)
				{
					return;
				}
			}
			subsystem.Shutdown();
		}
	}
}

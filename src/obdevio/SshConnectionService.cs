/*
 * Keeps the table of SSH channels for one session, keyed by local channel ID. It forwards
 * subsystem creation, socket and port calls and user lookup to the zqame context given at
 * construction. A channel ID is first reserved with a null entry, then bound with RegisterChannel,
 * looked up with GetChannel and dropped with RemoveChannel. biket terminates every registered
 * channel and empties the table. All table access happens under syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Rebex;
using Rebex.Net.Protocols.Ssh;

namespace obdevio
{
	internal abstract class SshConnectionService : jmyos
	{
		private readonly object syncRoot;

		private shvsa sshSession;

		private readonly Dictionary<int, SshChannel> channels;

		private readonly zqame context;

		private int nextChannelId;

		public override string ixehm => "ssh-connection";

		/// <summary>
		/// Returns a copy so callers can enumerate without the lock. It may contain null entries
		/// for IDs that are reserved but not yet registered.
		/// </summary>
		public override hetrp[] qgjbf()
		{
			List<hetrp> list = new List<hetrp>();
			lock (syncRoot)
			{
				foreach (hetrp value in channels.Values)
				{
					list.Add(value);
				}
				return list.ToArray();
			}
		}

		public SshConnectionService(zqame provider)
		{
			syncRoot = new object();
			channels = new Dictionary<int, SshChannel>();
			context = provider;
		}

		/// <summary>
		/// Returns the next counter value not already in the table and reserves it with a null
		/// entry, so two callers cannot get the same ID before registration. Example: with 0 and 1
		/// taken and the counter at 0, it returns 2.
		/// </summary>
		internal int ReserveChannelId()
		{
			lock (syncRoot)
			{
				int result;
				do
				{
					result = nextChannelId;
					nextChannelId++;
				}
				while (channels.ContainsKey(result));
				channels.Add(result, null);
				return result;
			}
		}

		internal void RegisterChannel(int channelId, SshChannel channel)
		{
			lock (syncRoot)
			{
				channels[channelId] = channel;
			}
		}

		internal void RemoveChannel(int channelId)
		{
			lock (syncRoot)
			{
				if (!channels.TryGetValue(channelId, out var value))
				{
					// An unknown ID is treated as a protocol error.
					throw new SshException(true, znfqx.snapp, zwsqb.ilcsh("Channel {0} does not exist.", channelId));
				}
				channels.Remove(channelId);
				sshSession.pqkri(LogLevel.Debug, "Shutting down channel {0}.", value.RemoteChannelId);
			}
		}

		internal SshChannel GetChannel(int channelId)
		{
			lock (syncRoot)
			{
				if (!channels.TryGetValue(channelId, out var value))
				{
					throw new SshException(true, znfqx.snapp, zwsqb.ilcsh("Channel {0} does not exist.", channelId));
				}
				return value;
			}
		}

		/// <summary>
		/// Must run before RemoveChannel or biket, because both log through sshSession.
		/// </summary>
		protected internal override void femsc(shvsa session)
		{
			sshSession = session;
		}

		protected internal override void biket()
		{
			sshSession.jxrlh(LogLevel.Debug, "Shutting down session.");
			lock (syncRoot)
			{
				foreach (SshChannel value in channels.Values)
				{
					// Reserved IDs that have no channel yet are skipped.
					if (value != null)
					{
						sshSession.pqkri(LogLevel.Debug, "Shutting down channel {0}.", value.RemoteChannelId);
						value.Terminate();
					}
				}
				channels.Clear();
			}
		}

		internal ISubsystem CreateSubsystem(string subsystemName, string command, out string error)
		{
			return context.ozivk(subsystemName, command, out error);
		}

		protected bool ojszz(string address, int port, Action<ISubsystem> onOpened)
		{
			return context.agxqc(address, port, onOpened);
		}

		protected bool bfeuq(string address, int port)
		{
			return context.yqzda(address, port);
		}

		protected bool hafji(Socket socket, out int port)
		{
			return context.fesho(socket, out port);
		}

		protected nnlqz lzviw(Socket socket, int port)
		{
			return context.vtznx(socket, port);
		}

		internal object GetUser()
		{
			return context.tltrq();
		}
	}
}

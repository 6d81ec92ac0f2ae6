/*
 * Holds one session's data-connection settings together with the transfer currently running on it.
 * A new instance starts in binary type, stream mode and the default MLSx facts, with the other
 * fields at their defaults. StartTransfer records the transfer kind, its task and the item name in
 * one step, and ResetTransfer returns those three and TransferCounter to None, null, null and
 * zero.
 */
using System.Threading.Tasks;

#pragma warning disable 1591

namespace wstin
{
	internal class DataConnectionState
	{
		public TransferType TransferType;

		public TransferMode TransferMode;

		public long RestartOffset;

		public bool IsProtected;

		public NamedMlsxFacts RequestedFacts;

		public FtpChannel DataChannel;

		public Task<DataConnectionResult> PendingConnection;

		private Task<TransferResult> transferTask;

		private TransferKind transferKind;

		private string item;

		public int TransferCounter;

		public Task<TransferResult> TransferTask
		{
			get
			{
				return this.transferTask;
			}
			private set
			{
				this.transferTask = value;
			}
		}

		public TransferKind TransferKind
		{
			get
			{
				return this.transferKind;
			}
			private set
			{
				this.transferKind = value;
			}
		}

		public string Item
		{
			get
			{
				return this.item;
			}
			private set
			{
				this.item = value;
			}
		}

		public DataConnectionState()
		{
			this.TransferType = TransferType.Binary;
			this.TransferMode = TransferMode.Stream;
			this.RequestedFacts = MlstFacts.DefaultFacts;
		}

		public void StartTransfer(TransferKind kind, Task<TransferResult> task, string item)
		{
			this.TransferKind = kind;
			this.TransferTask = task;
			this.Item = item;
		}

		/// <summary>
		/// The settings, RestartOffset, DataChannel and PendingConnection are not touched here.
		/// </summary>
		public void ResetTransfer()
		{
			this.TransferKind = TransferKind.None;
			this.TransferTask = null;
			this.Item = null;
			this.TransferCounter = 0;
		}
	}
}

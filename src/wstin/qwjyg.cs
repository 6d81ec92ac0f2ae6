using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Awaiter over a task, made by <see cref="TaskHelper.hcsrp"/>; usable with await and with
	/// <see cref="jbwfi"/>.
	/// </summary>
	internal struct qwjyg : ICriticalNotifyCompletion
	{
		private readonly ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

		internal qwjyg(Task task, bool continueOnCapturedContext)
		{
			this.awaiter = task.ConfigureAwait(continueOnCapturedContext).GetAwaiter();
		}

		/// <summary>
		/// Returns this awaiter (GetAwaiter).
		/// </summary>
		public qwjyg zdpmc()
		{
			return this;
		}

		public qwjyg GetAwaiter()
		{
			return this;
		}

		/// <summary>
		/// Whether the task has completed (IsCompleted).
		/// </summary>
		public bool cxqrl
		{
			get
			{
				return this.awaiter.IsCompleted;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return this.awaiter.IsCompleted;
			}
		}

		/// <summary>
		/// Ends the wait; rethrows the task's exception as await does (GetResult).
		/// </summary>
		public void dykzz()
		{
			this.awaiter.GetResult();
		}

		public void GetResult()
		{
			this.awaiter.GetResult();
		}

		public void OnCompleted(Action continuation)
		{
			this.awaiter.OnCompleted(continuation);
		}

		public void UnsafeOnCompleted(Action continuation)
		{
			this.awaiter.UnsafeOnCompleted(continuation);
		}
	}
}

using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Awaiter over a task with a result, made by <see cref="TaskHelper.qkqeb{T}"/>; usable with await
	/// and with <see cref="jbwfi"/>.
	/// </summary>
	internal struct fznqr<T> : ICriticalNotifyCompletion
	{
		private readonly ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter awaiter;

		internal fznqr(Task<T> task, bool continueOnCapturedContext)
		{
			this.awaiter = task.ConfigureAwait(continueOnCapturedContext).GetAwaiter();
		}

		/// <summary>
		/// Returns this awaiter (GetAwaiter).
		/// </summary>
		public fznqr<T> bcmfr()
		{
			return this;
		}

		public fznqr<T> GetAwaiter()
		{
			return this;
		}

		/// <summary>
		/// Whether the task has completed (IsCompleted).
		/// </summary>
		public bool wdcgj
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
		/// Ends the wait and returns the result; rethrows the task's exception as await does
		/// (GetResult).
		/// </summary>
		public T dczig()
		{
			return this.awaiter.GetResult();
		}

		public T GetResult()
		{
			return this.awaiter.GetResult();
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

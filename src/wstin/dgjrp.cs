using System;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Bounded waits for a task. The task itself runs on when the wait ends early; its exception
	/// is then observed.
	/// </summary>
	internal static class dgjrp
	{
		/// <summary>
		/// Waits for the task; throws TimeoutException when the time runs out first.
		/// </summary>
		public static Task jsosg(Task task, TimeSpan timeout)
		{
			return hhldv(task, timeout, CancellationToken.None);
		}

		/// <summary>
		/// Waits for the task; throws OperationCanceledException when the token is canceled
		/// first.
		/// </summary>
		public static Task txeja(Task task, CancellationToken token)
		{
			return hhldv(task, Timeout.InfiniteTimeSpan, token);
		}

		/// <summary>
		/// Waits for the task; throws TimeoutException or OperationCanceledException when the
		/// time runs out or the token is canceled first.
		/// </summary>
		public static async Task hhldv(Task task, TimeSpan timeout, CancellationToken token)
		{
			try
			{
				await task.WaitAsync(timeout, token).ConfigureAwait(false);
			}
			catch (Exception) when (!task.IsCompleted)
			{
				brumx.flurz(task);
				throw;
			}
		}
	}
}

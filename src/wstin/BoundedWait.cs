using System;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Bounded waits for a task. The task itself runs on when the wait ends early; its exception
	/// is then observed.
	/// </summary>
	internal static class BoundedWait
	{
		/// <summary>
		/// Waits for the task; throws TimeoutException when the time runs out first.
		/// </summary>
		public static Task WithTimeout(Task task, TimeSpan timeout)
		{
			return WithTimeout(task, timeout, CancellationToken.None);
		}

		/// <summary>
		/// Waits for the task; throws OperationCanceledException when the token is canceled
		/// first.
		/// </summary>
		public static Task WithCancellation(Task task, CancellationToken token)
		{
			return WithTimeout(task, Timeout.InfiniteTimeSpan, token);
		}

		/// <summary>
		/// Waits for the task; throws TimeoutException or OperationCanceledException when the
		/// time runs out or the token is canceled first.
		/// </summary>
		public static async Task WithTimeout(Task task, TimeSpan timeout, CancellationToken token)
		{
			try
			{
				await task.WaitAsync(timeout, token).ConfigureAwait(false);
			}
			catch (Exception) when (!task.IsCompleted)
			{
				TaskHelper.Forget(task);
				throw;
			}
		}
	}
}

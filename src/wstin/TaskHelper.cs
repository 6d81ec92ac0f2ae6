using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Task helpers: fire-and-forget.
	/// </summary>
	internal static class TaskHelper
	{
		/// <summary>
		/// Lets a task run on without waiting for it; its exception, if any, is observed so it
		/// never surfaces as an unobserved task exception.
		/// </summary>
		public static void Forget(Task task)
		{
			if (task == null)
			{
				return;
			}
			if (task.IsCompleted)
			{
				_ = task.Exception;
				return;
			}
			task.ContinueWith(
				completed =>
				{
					_ = completed.Exception;
				},
				CancellationToken.None,
				TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}
	}
}

using System.Collections.Generic;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Task combinators.
	/// </summary>
	internal static class pbzrs
	{
		/// <summary>
		/// Completes when the first of the tasks completes (WhenAny).
		/// </summary>
		public static Task<Task> sxsio(params Task[] tasks)
		{
			return Task.WhenAny(tasks);
		}

		/// <summary>
		/// Completes when all the tasks complete (WhenAll).
		/// </summary>
		public static Task yizld(IEnumerable<Task> tasks)
		{
			return Task.WhenAll(tasks);
		}

		/// <summary>
		/// A completed task.
		/// </summary>
		public static Task slyxa
		{
			get
			{
				return Task.CompletedTask;
			}
		}
	}
}

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Builds the task of a decompiled async method, like the compiler's AsyncTaskMethodBuilder.
	/// The machine is a struct; at its first pending await it is boxed once and every later step
	/// runs on that box.
	/// </summary>
	internal sealed class jbwfi
	{
		private readonly TaskCompletionSource completion;

		private iddvb machine;

		private Action moveNext;

		private ExecutionContext context;

		private jbwfi()
		{
			this.completion = new TaskCompletionSource();
		}

		/// <summary>
		/// Creates a builder (Create).
		/// </summary>
		public static jbwfi frtvj()
		{
			return new jbwfi();
		}

		/// <summary>
		/// The task of the async method (Task).
		/// </summary>
		public Task knymi
		{
			get
			{
				return this.completion.Task;
			}
		}

		/// <summary>
		/// Runs the first step of the machine on the caller's thread (Start).
		/// </summary>
		public void cnwrp<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : iddvb
		{
			stateMachine.zmets();
		}

		/// <summary>
		/// Schedules the next step of the machine for when the awaiter completes
		/// (AwaitUnsafeOnCompleted).
		/// </summary>
		public void acqnx<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
			where TAwaiter : ICriticalNotifyCompletion
			where TStateMachine : iddvb
		{
			if (this.machine == null)
			{
				// The box is a copy of the machine as it stands now; the machine hands it back
				// through yftsd, so the builder and the box share this builder.
				iddvb box = stateMachine;
				box.yftsd(box);
			}
			// The execution context is captured at each await and restored for the next step,
			// as the compiler's builder does.
			this.context = ExecutionContext.Capture();
			awaiter.UnsafeOnCompleted(this.moveNext);
		}

		/// <summary>
		/// Takes the boxed machine (SetStateMachine).
		/// </summary>
		public void svdng(iddvb stateMachine)
		{
			if (stateMachine == null)
			{
				throw new ArgumentNullException("stateMachine");
			}
			if (this.machine != null)
			{
				throw new InvalidOperationException("The state machine was already set.");
			}
			this.machine = stateMachine;
			this.moveNext = this.RunNextStep;
		}

		private void RunNextStep()
		{
			ExecutionContext captured = this.context;
			this.context = null;
			if (captured == null)
			{
				this.machine.zmets();
				return;
			}
			ExecutionContext.Run(captured, state => ((iddvb)state).zmets(), this.machine);
		}

		/// <summary>
		/// Faults the task; a cancellation cancels it (SetException).
		/// </summary>
		public void pnvgz(Exception exception)
		{
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}
			OperationCanceledException canceled = exception as OperationCanceledException;
			if (canceled != null)
			{
				this.completion.TrySetCanceled(canceled.CancellationToken);
			}
			else
			{
				this.completion.TrySetException(exception);
			}
		}

		/// <summary>
		/// Completes the task (SetResult).
		/// </summary>
		public void ezsuh()
		{
			this.completion.TrySetResult();
		}
	}
}

using System;

namespace wstin
{
	/// <summary>
	/// Marks a method whose body is the given state machine type (AsyncStateMachine).
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
	internal sealed class mcrvtAttribute : Attribute
	{
		private readonly Type stateMachineType;

		public mcrvtAttribute(Type stateMachineType)
		{
			this.stateMachineType = stateMachineType;
		}

		public Type StateMachineType
		{
			get
			{
				return this.stateMachineType;
			}
		}
	}
}

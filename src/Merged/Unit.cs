#pragma warning disable 1591

namespace Merged
{
	using System;
	
	
	/// <summary>
	/// Has one state, so all comparisons report equal: ==, &gt;=, &lt;= true; !=, &lt;, &gt; false.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough()]
	internal struct Unit : System.IEquatable<global::Merged.Unit>, System.IComparable<global::Merged.Unit>
	{
		
		public static readonly global::Merged.Unit Default;
		
		private const string UnitName = "Unit";
		
		/// <summary>
		/// A constant hash keeps hashing consistent with every instance being equal.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}
		
		public override bool Equals(object obj)
		{
			// Only null or a non-Unit object gives false here; every Unit instance equals every
			// other.
			return (obj is global::Merged.Unit);
		}
		
		public bool Equals(global::Merged.Unit other)
		{
			return true;
		}
		
		public int CompareTo(global::Merged.Unit other)
		{
			return 0;
		}
		
		public override string ToString()
		{
			return Unit.UnitName;
		}
		
		public static bool operator ==(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return true;
		}
		
		public static bool operator !=(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return false;
		}
		
		public static bool operator >(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return false;
		}
		
		public static bool operator >=(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return true;
		}
		
		public static bool operator <(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return false;
		}
		
		public static bool operator <=(global::Merged.Unit lhs, global::Merged.Unit rhs)
		{
			return true;
		}
		static Unit()
		{
		}
	}
}

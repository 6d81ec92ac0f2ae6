/*
 * A value type with no fields: every Unit equals every other, hashes to 0, compares as 0 and
 * prints as "Unit".
 */
#pragma warning disable 1591

namespace Merged
{
	using System;
	
	
	[System.Diagnostics.DebuggerStepThrough()]
	internal struct Unit : System.IEquatable<Unit>, System.IComparable<Unit>
	{
		
		/// <summary>
		/// Never assigned, so it holds default(Unit), which is the same as any other Unit.
		/// </summary>
		public static readonly Unit Default;
		
		private const string UnitName = "Unit";
		
		public override int GetHashCode()
		{
			return 0;
		}
		
		public override bool Equals(object obj)
		{
			// A boxed Unit is equal; null or any other type is not.
			return (obj is Unit);
		}
		
		public bool Equals(Unit other)
		{
			return true;
		}
		
		public int CompareTo(Unit other)
		{
			return 0;
		}
		
		public override string ToString()
		{
			return UnitName;
		}
		
		public static bool operator ==(Unit lhs, Unit rhs)
		{
			return true;
		}
		
		public static bool operator !=(Unit lhs, Unit rhs)
		{
			return false;
		}
		
		/// <summary>
		/// These operators match CompareTo returning 0: the strict comparisons are false and the
		/// non-strict ones are true.
		/// </summary>
		public static bool operator >(Unit lhs, Unit rhs)
		{
			return false;
		}
		
		public static bool operator >=(Unit lhs, Unit rhs)
		{
			return true;
		}
		
		public static bool operator <(Unit lhs, Unit rhs)
		{
			return false;
		}
		
		public static bool operator <=(Unit lhs, Unit rhs)
		{
			return true;
		}
		static Unit()
		{
		}
	}
}

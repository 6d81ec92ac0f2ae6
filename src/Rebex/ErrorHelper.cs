/*
 * Builds an ArgumentOutOfRangeException from a parameter name, the rejected value and a message,
 * and returns it unthrown for callers to throw.
 */
using System;

namespace Rebex
{
	/// <summary>
	/// Creates common exceptions.
	/// </summary>
	internal static class ErrorHelper
	{
		public static ArgumentOutOfRangeException CreateArgumentOutOfRange(string paramName, object actualValue, string message)
		{
			return new ArgumentOutOfRangeException(paramName, actualValue, message);
		}
	}
}

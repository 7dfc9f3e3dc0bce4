/*
 * Guard helpers that throw a specific exception type when a check fails. Condition throws a plain
 * Exception, State throws InvalidOperationException, and the Argument forms throw
 * ArgumentException or ArgumentNullException.
 */
using System;

namespace uLobby
{
	internal static class Assert
	{
		internal static void Condition(bool condition, string message = "")
		{
			if (!condition)
				throw new Exception(message);
		}

		internal static void State(bool condition, string message = "")
		{
			if (!condition)
				throw new InvalidOperationException(message);
		}

		internal static void Argument(bool condition, string message = "")
		{
			if (!condition)
				throw new ArgumentException(message);
		}

		internal static void ArgumentNotNull(object argument, string parameterName = "")
		{
			if (argument == null)
				throw new ArgumentNullException(parameterName);
		}

		internal static void ArgumentNotNull(object argument, string parameterName, string message)
		{
			if (argument == null)
				throw new ArgumentNullException(parameterName, message);
		}

		internal static void ArgumentArrayNotNull(object[] arguments, string parameterName)
		{
			ArgumentNotNull(arguments, parameterName);
			// Reports the first null element by index; for example, {x, null} fails with "Element
			// number 1 is null".
			for (int i = 0; i < arguments.Length; i++)
				if (arguments[i] == null)
					throw new ArgumentNullException(parameterName, "Element number " + i + " is null");
		}
	}
}

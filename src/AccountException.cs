/*
 * An application exception for account failures that carries an AccountError code, which is
 * AccountError.Unknown when no code is given.
 */
using System;

namespace uLobby
{
	public class AccountException : ApplicationException
	{
		public AccountError error { get; private set; }

		internal AccountException(string message) : base(message) { this.error = AccountError.Unknown; }

		internal AccountException(string message, AccountError error) : base(message) { this.error = error; }

		#region Object overrides

		public override string ToString()
		{
			// Builds text from the message, the error code and the stack trace.
			return Message + " - Error: " + error.ToString() + "\n" + StackTrace;
		}

		#endregion
	}
}

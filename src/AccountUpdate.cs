/*
 * Collects the changes for an account update, where a flag marks each value that was actually set.
 * A default instance has both flags false and so counts as empty.
 */
using System;

using uLink;

namespace uLobby
{
	public struct AccountUpdate
	{
		internal string _password;
		internal bool _passwordChanged;
		internal byte[] _data;
		internal bool _dataChanged;

		/// <summary>
		/// Write-only; setting it, even to null, marks the password as changed, and _Validate then
		/// rejects a null value.
		/// </summary>
		public string password { set { _password = value; _passwordChanged = true; } }
		public object[] data
		{
			set
			{
				// Rejects a null array or any null element before the values are converted to
				// bytes.
				Assert.ArgumentArrayNotNull(value, "data");
				_data = Utility.GetDataBytes(value);
				_dataChanged = true;
			}
		}

		internal bool _isEmpty { get { return !_passwordChanged && !_dataChanged; } }

		internal void _Validate()
		{
			if (_passwordChanged && _password == null)
				throw new InvalidOperationException("Password cannot be null in account update");
			if (_dataChanged && _data == null)
				throw new InvalidOperationException("Data cannot be null in account update");
		}

		#region Object overrides

		public override string ToString()
		{
			// Shows unchanged fields as "<unchanged>" instead of their stale values.
			return "AccountUpdate {password: " + (_passwordChanged ? _password : "<unchanged>") + ", data: " + (_dataChanged ? Utility.DataToString(_data) : "<unchanged>") + "}";
		}

		#endregion
	}
}

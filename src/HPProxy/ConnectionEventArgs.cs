using System;

namespace Com.HP.App.HPToolkit.HPProxy
{
	/// <summary>
	/// Tells the DataWrite and DataRead listeners whether the write or read succeeded.
	/// </summary>
	public class ConnectionEventArgs : EventArgs
	{
		private bool _success;

		public ConnectionEventArgs(bool success)
		{
			_success = success;
		}

		public bool Success
		{
			get
			{
				return _success;
			}
		}
	}
}

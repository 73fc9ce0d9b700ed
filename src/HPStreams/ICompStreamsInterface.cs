/*
 * Operations a USB composite-device backend provides: bulk open, close, read and write, timeouts,
 * exclusive locks per port and key, and an interrupt channel. CompositeStream picks one
 * implementation at construction and does all its device I/O through it.
 */
using System;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// CompStreamsInterface interface
	/// This allows us to choose what type of interface to use.
	/// </summary>
	public interface ICompStreamsInterface
	{
		bool IsConnectedShim(string port);
		
		bool OpenBulkShim(string port);
		
		bool CloseBulkShim();
		
		/// <summary>
		/// Callers pass the buffer capacity in size and read the transferred count back from it.
		/// </summary>
		bool ReadBulkShim(byte[] bytes, ref ulong size);
		
		bool WriteBulkShim(byte[] bytes, ref ulong size);
		
		void SetTimeoutShim(ulong timeout);

		void SetOpenTimeoutShim(ulong timeout);
		
		bool WaitForInterruptEventShim(System.IntPtr InterruptEvent);

		bool ExclusiveBulkLockShim(string port, string key, ulong duration);

		bool ExclusiveBulkUnlockShim(string port, string key);

		bool ExclusiveBulkCheckPermissionShim(string port, string key);

		System.IntPtr OpenInterruptShim(string port);
		
		bool CloseInterruptShim();
		
		bool CancelInterruptShim();
	}
}

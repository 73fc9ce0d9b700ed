using System;
using System.Runtime.InteropServices;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Summary description for USBCompStreamsInterface.d4ch.cs.
	/// </summary>
	public class USBCompStreamsInterface : ICompStreamsInterface
	{
		// Allow calls to native code under IsConnected
		[DllImport("hppccompio", EntryPoint="IsConnected")]
		public static extern bool IsConnected(string port);
		
		// Allow calls to native code under OpenBulk
		[DllImport("hppccompio", EntryPoint="OpenBulk")] 
		public static extern bool OpenBulk(string port);

		// Allow calls to native code under CloseBulk
		[DllImport("hppccompio", EntryPoint="CloseBulk")] 
		public static extern bool CloseBulk();

		// Allow calls to native code under ReadBulk
		[DllImport("hppccompio", EntryPoint="ReadBulk")] 
		public static extern bool ReadBulk(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under WriteBulk
		[DllImport("hppccompio", EntryPoint="WriteBulk")] 
		public static extern bool WriteBulk(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under SetTimeout
		[DllImport("hppccompio", EntryPoint="SetTimeout")] 
		public static extern void SetTimeout(ulong timeout);

		// Allow calls to native code under SetOpenTimeout
		[DllImport("hppccompio", EntryPoint="SetOpenTimeout")] 
		public static extern void SetOpenTimeout(ulong timeout);
		
		// Allow calls to native code under WaitForInterruptEvent
		[DllImport("hppccompio", EntryPoint="WaitForInterruptEvent")] 
		public static extern bool WaitForInterruptEvent(System.IntPtr InterruptEvent);

		// Allow calls to native code under ExclusiveBulkLock
		[DllImport("hppccompio", EntryPoint="ExclusiveBulkLock")] 
		public static extern bool ExclusiveBulkLock(string port, string key, ulong duration);

		// Allow calls to native code under ExclusiveBulkUnlock
		[DllImport("hppccompio", EntryPoint="ExclusiveBulkUnlock")] 
		public static extern bool ExclusiveBulkUnlock(string port, string key);

		// Allow calls to native code under ExclusiveBulkCheckPermission
		[DllImport("hppccompio", EntryPoint="ExclusiveBulkCheckPermission")] 
		public static extern bool ExclusiveBulkCheckPermission(string port, string key);

		// Allow calls to native code under OpenInterrupt
		[DllImport("hppccompio", EntryPoint="OpenInterrupt")] 
		public static extern System.IntPtr OpenInterrupt(string port);
		
		// Allow calls to native code under CloseInterrupt
		[DllImport("hppccompio", EntryPoint="CloseInterrupt")] 
		public static extern bool CloseInterrupt();
		
		// Allow calls to native code under CancelInterrupt
		[DllImport("hppccompio", EntryPoint="CancelInterrupt")] 
		public static extern bool CancelInterrupt();

		/// <summary>
		/// Only logs. No device is opened until OpenBulkShim is called.
		/// </summary>
		public USBCompStreamsInterface()
		{
			Console.WriteLine("USBCompStreamsInterface constructor: initializing...");
		}

		/// <summary>
		/// The Shim methods give instance access to the static native calls, so CompositeStream can
		/// use this class through ICompStreamsInterface.
		/// </summary>
		public bool IsConnectedShim( string port )
		{
			return IsConnected( port );
		}
		
		public bool OpenBulkShim(string port)
		{
			return OpenBulk( port );
		}
		
		public bool CloseBulkShim()
		{
			return CloseBulk();
		}

		/// <summary>
		/// On return, size holds whatever count the native ReadBulk writes back. Callers pass the
		/// buffer capacity in.
		/// </summary>
		public bool ReadBulkShim(byte[] bytes, ref ulong size)
		{
			return ReadBulk( bytes, ref size );
		}
		
		public bool WriteBulkShim(byte[] bytes, ref ulong size)
		{
			return WriteBulk( bytes, ref size );
		}
		
		public void SetTimeoutShim(ulong timeout)
		{
			SetTimeout( timeout );
		}

		public void SetOpenTimeoutShim(ulong timeout)
		{
			SetOpenTimeout( timeout );
		}
		
		public bool WaitForInterruptEventShim(System.IntPtr InterruptEvent)
		{
			return WaitForInterruptEvent( InterruptEvent );
		}

		/// <summary>
		/// The port and key pair names the lock. Unlock and permission checks must pass the same
		/// pair.
		/// </summary>
		public bool ExclusiveBulkLockShim(string port, string key, ulong duration)
		{
			return ExclusiveBulkLock( port, key, duration );
		}

		public bool ExclusiveBulkUnlockShim(string port, string key)
		{
			return ExclusiveBulkUnlock( port, key );
		}

		public bool ExclusiveBulkCheckPermissionShim(string port, string key)
		{
			return ExclusiveBulkCheckPermission( port, key );
		}

		/// <summary>
		/// The pointer returned here is what WaitForInterruptEventShim takes.
		/// </summary>
		public System.IntPtr OpenInterruptShim(string port)
		{
			return OpenInterrupt( port );
		}
		
		public bool CloseInterruptShim()
		{
			return CloseInterrupt();
		}
		
		public bool CancelInterruptShim()
		{
			return CancelInterrupt();
		}
	}
}

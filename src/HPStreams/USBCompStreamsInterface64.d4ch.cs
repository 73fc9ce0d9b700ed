using System;
using System.Runtime.InteropServices;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Summary description for USBCompStreamsInterface64.d4ch.cs.
	/// </summary>
	public class USBCompStreamsInterface64 : ICompStreamsInterface
	{
		// Allow calls to native code under IsConnected
		[DllImport("hppdcompio", EntryPoint="IsConnected")]
		public static extern bool IsConnected(string port);
		
		// Allow calls to native code under OpenBulk
		[DllImport("hppdcompio", EntryPoint="OpenBulk")] 
		public static extern bool OpenBulk(string port);

		// Allow calls to native code under CloseBulk
		[DllImport("hppdcompio", EntryPoint="CloseBulk")] 
		public static extern bool CloseBulk();

		// Allow calls to native code under ReadBulk
		[DllImport("hppdcompio", EntryPoint="ReadBulk")] 
		public static extern bool ReadBulk(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under WriteBulk
		[DllImport("hppdcompio", EntryPoint="WriteBulk")] 
		public static extern bool WriteBulk(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under SetTimeout
		[DllImport("hppdcompio", EntryPoint="SetTimeout")] 
		public static extern void SetTimeout(ulong timeout);

		// Allow calls to native code under SetOpenTimeout
		[DllImport("hppdcompio", EntryPoint="SetOpenTimeout")] 
		public static extern void SetOpenTimeout(ulong timeout);
		
		// Allow calls to native code under WaitForInterruptEvent
		[DllImport("hppdcompio", EntryPoint="WaitForInterruptEvent")] 
		public static extern bool WaitForInterruptEvent(System.IntPtr InterruptEvent);

		// Allow calls to native code under ExclusiveBulkLock
		[DllImport("hppdcompio", EntryPoint="ExclusiveBulkLock")] 
		public static extern bool ExclusiveBulkLock(string port, string key, ulong duration);

		// Allow calls to native code under ExclusiveBulkUnlock
		[DllImport("hppdcompio", EntryPoint="ExclusiveBulkUnlock")] 
		public static extern bool ExclusiveBulkUnlock(string port, string key);

		// Allow calls to native code under ExclusiveBulkCheckPermission
		[DllImport("hppdcompio", EntryPoint="ExclusiveBulkCheckPermission")] 
		public static extern bool ExclusiveBulkCheckPermission(string port, string key);

		// Allow calls to native code under OpenInterrupt
		[DllImport("hppdcompio", EntryPoint="OpenInterrupt")] 
		public static extern System.IntPtr OpenInterrupt(string port);
		
		// Allow calls to native code under CloseInterrupt
		[DllImport("hppdcompio", EntryPoint="CloseInterrupt")] 
		public static extern bool CloseInterrupt();
		
		// Allow calls to native code under CancelInterrupt
		[DllImport("hppdcompio", EntryPoint="CancelInterrupt")] 
		public static extern bool CancelInterrupt();

		/// <summary>
		/// Same as USBCompStreamsInterface but bound to the hppdcompio library.
		/// </summary>
		public USBCompStreamsInterface64()
		{
			Console.WriteLine("USBCompStreamsInterface64 constructor: initializing...");
		}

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
		/// On return, size holds the count written back by the native ReadBulk.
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

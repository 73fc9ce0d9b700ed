namespace Com.HP.App.HPToolkit.HPStreams
{
    using System;
    using System.Runtime.InteropServices;
    using System.IO;
    using Microsoft.Win32;

    /*
       UIO DLL method signatures, 1/29/13

        BOOL IsConnected(const char *port);
        BOOL OpenBulk(const char *port);
        BOOL CloseBulk();
        BOOL WriteBulk(BYTE *bytes, DWORD *size);
        BOOL ReadBulk(BYTE *bytes, DWORD *size);
        void SetTimeout(DWORD timeout);
        BOOL GetLastStatus();

        BOOL ExclusiveBulkLock(LPCTSTR port, LPCTSTR key, DWORD duration);
        BOOL ExclusiveBulkUnlock(LPCTSTR port, LPCTSTR key);
        BOOL ExclusiveBulkCheckPermission(LPCTSTR port, LPCTSTR key);

        This library will support 'interrupt' configurations:
        HANDLE OpenInterrupt(const char *port);
        BOOL CloseInterrupt();
        BOOL WaitForInterruptEvent();
     */

    /// <summary>
    /// UIO DLL class wrapper and P/Invoke methods
    /// 
    /// NOTE: From MSDN website:
    ///     http://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshalasattribute.marshalas.aspx
    /// 
    /// C# char follows semantic similar to the Win32 wchar (2-byte Unicode character),
    ///   We should be able to use the C# char data type. Also, the bool type is marshaled
    ///   as a 4-byte Win32 BOOL data type, by default.  Obviously the bool type could also
    ///   be marshaled as a 1-byte Win32 _bool data type.
    /// </summary>
    public class UIOUSBCompStreamInterface : ICompStreamsInterface
    {
        #region Imports for Composite Streams
        /// <summary>
        /// There is no MarshalAs on this return, but bool defaults to the same 4-byte Win32 BOOL
        /// that UnmanagedType.Bool gives.
        /// </summary>
        [DllImportAttribute("hpbuio32", EntryPoint = "IsConnected")]
		   public static extern  bool IsConnected(string port);

		[DllImportAttribute("hpbuio32", EntryPoint = "OpenBulk")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool OpenBulk(string port);

		[DllImportAttribute("hpbuio32", EntryPoint = "CloseBulk")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool CloseBulk();

		/// <summary>
		/// There is no SizeParamIndex here. The array goes across as a pointer to its first
		/// element, and the native side learns the capacity only from size. A byte array is
		/// blittable, so it is pinned and native writes land directly in it.
		/// </summary>
		[DllImportAttribute("hpbuio32", EntryPoint = "ReadBulk")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool ReadBulk(
			[MarshalAsAttribute(UnmanagedType.LPArray)]
			byte[] bytes, 
			ref ulong size);

		[DllImportAttribute("hpbuio32", EntryPoint = "WriteBulk")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool WriteBulk(
			[MarshalAsAttribute(UnmanagedType.LPArray)]
			byte[] bytes, 
			ref ulong size);

		/// <summary>
		/// Takes a 32-bit value, while SetOpenTimeout below takes ulong as declared.
		/// </summary>
		[DllImportAttribute("hpbuio32", EntryPoint = "SetTimeout")]
		public static extern void SetTimeout(uint timeout);

        [DllImportAttribute("hpbuio32", EntryPoint = "SetOpenTimeout")]
        public static extern void SetOpenTimeout(ulong timeout);

		[DllImportAttribute("hpbuio32", EntryPoint = "WaitForInterruptEvent")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool WaitForInterruptEvent(IntPtr InterruptEvent);

		[DllImportAttribute("hpbuio32", EntryPoint = "ExclusiveBulkLock")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool ExclusiveBulkLock(string port, string key, uint duration);

		[DllImportAttribute("hpbuio32", EntryPoint = "ExclusiveBulkUnlock")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool ExclusiveBulkUnlock(string port, string key);

		[DllImportAttribute("hpbuio32", EntryPoint = "ExclusiveBulkCheckPermission")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool ExclusiveBulkCheckPermission(string port, string key);

		[DllImportAttribute("hpbuio32", EntryPoint = "OpenInterrupt")]
		public static extern IntPtr OpenInterrupt(string port);

		[DllImportAttribute("hpbuio32", EntryPoint = "CloseInterrupt")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool CloseInterrupt();

		[DllImportAttribute("hpbuio32", EntryPoint = "CancelInterrupt")]
		[return: MarshalAsAttribute(UnmanagedType.Bool)]
		public static extern bool CancelInterrupt();

        #endregion

        #region Shims for ICompStreamsInterface

		/// <summary>
		/// The shims are instance methods so that this type can be used through
		/// ICompStreamsInterface while the imports stay static.
		/// </summary>
		public UIOUSBCompStreamInterface()
		{}

        // Determine if UIO is present
        public static bool isPresent()
        {
            // Only checks that the file exists; it does not load the library. SysWOW64 is tried
            // first, then System32.
            bool usbPresent = false;

            // look for hpbuio32.dll in syswow64/system32
            string sysRoot = Environment.GetEnvironmentVariable("SystemRoot");

            // If SystemRoot is unset, the null concatenates as an empty string and the path
            // becomes rooted at the current drive.
            usbPresent = File.Exists(sysRoot + "\\SysWOW64\\hpbuio32.dll");
            if (!usbPresent)
            {
                usbPresent = File.Exists(sysRoot + "\\System32\\hpbuio32.dll");
            }

            return usbPresent;
        }

		public bool IsConnectedShim(string port)
		{
			return IsConnected(port);
		}

		public bool OpenBulkShim(string port)
		{
			return OpenBulk(port);
		}

		public bool CloseBulkShim()
		{
			return CloseBulk();
		}

		public bool ReadBulkShim(byte[] bytes, ref ulong size)
		{
			return ReadBulk(bytes, ref size);
		}

		public bool WriteBulkShim(byte[] bytes, ref ulong size)
		{
			return WriteBulk(bytes, ref size);
		}

		public void SetTimeoutShim(ulong timeout)
		{
			// The cast keeps only the low 32 bits: 4294967296 becomes 0, and 4294967297 becomes 1.
			SetTimeout((uint)timeout);
		}

        public void SetOpenTimeoutShim(ulong timeout)
        {
            // Passed through as 64 bits, unlike SetTimeoutShim.
            SetOpenTimeout(timeout);
        }

        public bool WaitForInterruptEventShim(IntPtr InterruptEvent)
		{
			return WaitForInterruptEvent(InterruptEvent);
		}
	
		public bool ExclusiveBulkLockShim(string port, string key, ulong duration)
		{
			// Truncated to 32 bits in the same way as SetTimeoutShim.
			return ExclusiveBulkLock(port, key, (uint)duration);
		}
	
		public bool ExclusiveBulkUnlockShim(string port, string key)
		{
			return ExclusiveBulkUnlock(port, key);
		}
	
		public bool ExclusiveBulkCheckPermissionShim(string port, string key)
		{
			return ExclusiveBulkCheckPermission(port, key);
		}
	
		public IntPtr OpenInterruptShim(string port)
		{
			return OpenInterrupt(port);
		}
	
		public bool CloseInterruptShim()
		{
			return CloseInterrupt();
		}
	
		public bool CancelInterruptShim()
		{
			return CancelInterrupt();
		}

        #endregion
    }
}

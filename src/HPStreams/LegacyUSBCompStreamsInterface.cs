namespace Com.HP.App.HPToolkit.HPStreams
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Obsolete legacy USB stream interface
    /// </summary>
    public class LegacyUSBCompStreamsInterface
    {
        #region Imports for Composite Streams

            /// <summary>
            /// All members are static imports from FXCompChannel, loaded on first call; if the
            /// library cannot be found, the call throws DllNotFoundException. UnmanagedType.Bool
            /// reads the result as a 4-byte Win32 BOOL.
            /// </summary>
            [DllImportAttribute("FXCompChannel", EntryPoint = "OpenBulk")]
		    [return: MarshalAsAttribute(UnmanagedType.Bool)]
            public static extern bool OpenBulk(string port);

            [DllImportAttribute("FXCompChannel", EntryPoint = "CloseBulk")]
            [return: MarshalAsAttribute(UnmanagedType.Bool)]
            public static extern bool CloseBulk();

            /// <summary>
            /// SizeParamIndex = 1 tells the marshaller to take the array length from the size
            /// argument, which is passed by reference as a 64-bit value.
            /// </summary>
            [DllImportAttribute("FXCompChannel", EntryPoint = "ReadBulk")]
            [return: MarshalAsAttribute(UnmanagedType.Bool)]
            public static extern bool ReadBulk([MarshalAsAttribute(UnmanagedType.LPArray, SizeParamIndex = 1)] 
                                                byte[] bytes, ref ulong size);

            [DllImportAttribute("FXCompChannel", EntryPoint = "WriteBulk")]
            [return: MarshalAsAttribute(UnmanagedType.Bool)]
            public static extern bool WriteBulk([MarshalAsAttribute(UnmanagedType.LPArray, SizeParamIndex = 1)] 
                                                 byte[] bytes, ref ulong size);

            /// <summary>
            ///  Returns the number of bytes available for read that are cached locally (to prevent TIME_OUT)
            /// </summary>
		    [DllImportAttribute("FXCompChannel", EntryPoint = "BytesAvailable")]
            public static extern ulong BytesAvailable();

            /// <summary>
            /// STATUS_TYPE GetLastStatus();
            ///      Retrieves the currently cached status of the channel, which is generated during
            ///      Channel Library operations, such as Read or Write.
            /// </summary>
            [DllImportAttribute("FXCompChannel", EntryPoint = "GetLastStatus")]
            public static extern ulong GetLastStatus();

            /// <summary>
            /// Gets the time allowed (in ms) for a write command.
            /// </summary>
		    [DllImportAttribute("FXCompChannel", EntryPoint = "GetTimeout")]
            public static extern ulong GetTimeout();

            /// <summary>
		    /// void SetTimeout(DWORD timeout);
		    ///      Sets the time allowed (in ms) for a write command.  This is different than
            ///      the read timeout set by the flagged read command.
            /// </summary>
		    [DllImportAttribute("FXCompChannel", EntryPoint = "SetTimeout")]
            public static extern void SetTimeout(uint timeout);
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyUSBCompStreamsInterface"/> class.
        /// No data imports.
        /// </summary>
        public LegacyUSBCompStreamsInterface()
        { 
            // The imports are static and need no instance; this constructor only writes a console
            // line.
            Console.WriteLine("CompositeStreamInterface constructor: initializing...");
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Summary description for Dot4StreamsInterface.cs.
	/// </summary>
	public class Dot4StreamsInterface
	{
		// Allow calls to native code under OpenConnection
		[DllImport("d4channel",EntryPoint="OpenConnection")] 
		public static extern bool OpenConnection(string address, int port, string serviceName, bool stream);
		
		// Allow calls to native code under Close
		[DllImport("d4channel",EntryPoint="Close")] 
		public static extern bool Close();

		// Allow calls to native code under Read
		[DllImport("d4channel",EntryPoint="Read")] 
		public static extern bool Read(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under Write
		[DllImport("d4channel",EntryPoint="Write")] 
		public static extern bool Write(byte[] bytes, ref ulong size);
		
		// Allow calls to native code under Available
		[DllImport("d4channel",EntryPoint="Available")] 
		public static extern ulong Available();
		
		// Allow calls to native code under SetTimeout
		[DllImport("d4channel",EntryPoint="SetTimeout")] 
		public static extern void SetTimeout(ulong timeout);

		/// <summary>
		/// Holds no state. All native calls are static and go to the d4channel library.
		/// </summary>
		public Dot4StreamsInterface()
		{
			// Only logs. Creating an instance opens nothing.
			Console.WriteLine("StreamInterface constructor: initializing...");
		}

	}
}

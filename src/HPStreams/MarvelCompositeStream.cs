/*
 * Streams bytes to and from a Composite I/O device through the static
 * LegacyUSBCompStreamsInterface calls, with no timeout set and no choice of interface. The
 * constructor opens the bulk channel and throws if that fails; reads and writes reach the device
 * only while it is open, and Close shuts it once.
 */
using System;
using System.Threading;

using Com.HP.App.HPTools.LogTools;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Summary description for MarvelCompositeStream.cs.
	/// Used when connecting to printers and other "Composite I/O" devices.
	/// </summary>
	public class MarvelCompositeStream:HPStream
	{
		private bool _didChannelOpen = false;

		public MarvelCompositeStream(string address):base(address)
		{
			// No timeout is set before opening, unlike CompositeStream.
			_didChannelOpen = LegacyUSBCompStreamsInterface.OpenBulk(address);
			if ( !_didChannelOpen )
			{
				throw new Exception("MarvelCompositeStream constructor, could not connect: " + Address);
			}
		}
		
		public override void Close()
		{
			if(_didChannelOpen)
			{
				// Cleared before closing, so a failed close throws once, a later Close skips the
				// device, and base.Close is not reached after the throw.
				_didChannelOpen = false;
				bool isChannelClosed = false;
                    isChannelClosed = LegacyUSBCompStreamsInterface.CloseBulk();
				if(!isChannelClosed)
				{
					throw new Exception("MarvelCompositeStream.CloseBulk(): " + Address);
				}
			}
			
			base.Close();
		}
		
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}
		
		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}
		
		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}
		
		public override long Length
		{
			get
			{
				return 0;
			}
		}

		public override long Position
		{
			get
			{
				return 0;
			}
			set
			{
				if(Position > 0)
				{
					Position = value;
				}
			}
		}
		
		public override int Read()
		{
			int returnValue = -1;
			
			if(_didChannelOpen)
			{
				byte[] returnBuffer = new byte[1];
				
				// A failed or empty read returns 0: that gives -1.
				if(Read(returnBuffer, 0, 1) > 0)
				{
					returnValue = returnBuffer[0];
				}
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// Returns the count the device reports, -1 when the read fails, or 0 when the channel is
		/// closed.
		/// </summary>
		public override int Read(byte[] buffer)
		{
			ulong size = 0;

			if(_didChannelOpen)
			{
				size = (ulong)buffer.Length;
				bool isReceived = false;
				
				isReceived = LegacyUSBCompStreamsInterface.ReadBulk(buffer, ref size);
				
				if(!isReceived)
				{
					return -1;
				}
			}
			
			return (int)size;
		}
		
		/// <summary>
		/// Reads into a temporary of count bytes and copies it into buffer from offset; returns 0
		/// when closed, when count is zero or when the read fails.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			ulong size = (ulong)count;
			byte[] byteBuffer = new byte[size];
			
			if(_didChannelOpen && size != 0)
			{
				bool isReceived = false;
				
				isReceived = LegacyUSBCompStreamsInterface.ReadBulk(byteBuffer, ref size);
				
				if(!isReceived)
				{
					return 0;
				}

                    for(int i = 0; i < byteBuffer.Length; i++)
                    {
					    buffer[i + offset] = byteBuffer[i];
                    }

				    return (int)size;
			}
			else
			{
				return 0;
			}
		}
		
		/// <summary>
		/// Copying comes before the channel check, so a bad range throws even when closed; a closed
		/// stream sends nothing and raises no error.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] byteBuffer = new byte[count];
			
			for(int i = 0; i < byteBuffer.Length; i++)
			{
				byteBuffer[i] = buffer[i + offset];
			}
			
			if(_didChannelOpen)
			{
				ulong byteBufferLength = (ulong)count;
				bool isSent = false;
				
				isSent = LegacyUSBCompStreamsInterface.WriteBulk(byteBuffer, ref byteBufferLength);
				
				if(!isSent)
				{
					throw new Exception("MarvelCompositeStream.WriteBulk(): " + Address);
				}

                    // Each successful write blocks the caller for half a second.
                    Thread.Sleep(500);
			}
		}
		
		public override void Flush()
		{
		}
		
		/// <summary>
		/// Seeking changes nothing and always reports position 0.
		/// </summary>
		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			return 0;
		}
		
		public override void SetLength(long value)
		{
		}
	}
}

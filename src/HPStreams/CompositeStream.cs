/*
 * Streams bytes to and from a Composite I/O device. The constructor picks the UIO interface when
 * present, else the Composite I/O one, sets the timeout and opens the bulk channel, throwing if
 * the open fails. Reads and writes go through that interface only while the channel is open; Close
 * shuts it once, and seek, length and flush do nothing.
 */
using System;
using System.Threading;

using Com.HP.App.HPTools.LogTools;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Summary description for CompositeStreams.cs.
	/// Used when connecting to printers and other "Composite I/O" devices.
	/// </summary>
	public class CompositeStream : HPStream
	{
		/// <summary>
		/// Set only by a successful open and cleared in Close; device calls happen only while it is
		/// true.
		/// </summary>
		private bool _didChannelOpen = false;

		private ILogger m_logger;
		/// <summary>
		/// Chosen once in the constructor; every device call of this stream goes through it.
		/// </summary>
		private ICompStreamsInterface m_compStreamsInterface; 
		private bool					_UseUIO = false;

		/// <summary>
		/// A timeout of -1 becomes 60000. The timeout is set on the channel before it is opened.
		/// </summary>
		public CompositeStream(string address, int timeOut, ILogger logger):base(address)
		{
			m_logger = logger;
			if ( timeOut == -1 )
			{
				timeOut = 60000;
			}

			_UseUIO = UIOUSBCompStreamInterface.isPresent();
			if( _UseUIO ) {
				m_logger.LogInfo("CompositeStreams(): using UIO", LogMessageType.Debug);
				m_compStreamsInterface = new UIOUSBCompStreamInterface();
			} else {
				m_logger.LogInfo("CompositeStreams(): using Composite I/O", LogMessageType.Debug);
				m_compStreamsInterface = new USBCompStreamsInterface();
			}
		
			m_compStreamsInterface.SetTimeoutShim((ulong)timeOut);

			_didChannelOpen = m_compStreamsInterface.OpenBulkShim(address);
			if ( !_didChannelOpen )
			{
				throw new Exception("CompositeStreams constructor, could not connect: " + address);
			}
		}
		
		public override void Close()
		{
			if(_didChannelOpen)
			{
				// The flag is cleared before closing, so a failed close throws once and a later
				// Close skips the device; after that throw base.Close is not reached.
				_didChannelOpen = false;
				bool isChannelClosed = false;
				isChannelClosed = m_compStreamsInterface.CloseBulkShim();
				if(!isChannelClosed)
				{
					throw new Exception("CompositeStreams.CloseBulk(): " + Address);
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
				
				// The three-argument Read returns 0 on a failed or empty read: that gives -1.
				if(Read(returnBuffer, 0, 1) > 0)
				{
					returnValue = returnBuffer[0];
				}
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// Asks for up to buffer.Length bytes and returns the count the interface reports, -1 when
		/// the read fails, or 0 when the channel is closed.
		/// </summary>
		public override int Read(byte[] buffer)
		{
			ulong size = 0;

			if(_didChannelOpen)
			{
				size = (ulong)buffer.Length;
				bool isReceived = false;
				
				isReceived = m_compStreamsInterface.ReadBulkShim(buffer, ref size);
				
				if(!isReceived)
				{
					return -1;
				}
			}
			
			return (int)size;
		}
		
		/// <summary>
		/// Reads into a temporary array of count bytes, then copies it into buffer from offset;
		/// returns the reported size, or 0 when the channel is closed, count is zero or the read
		/// fails.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			ulong size = (ulong)count;
			byte[] byteBuffer = new byte[size];
			
			if(_didChannelOpen && size != 0)
			{
				bool isReceived = false;   
				isReceived = m_compStreamsInterface.ReadBulkShim(byteBuffer, ref size); 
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
		/// The bytes are copied before the channel check, so a range past the end of buffer throws
		/// even on a closed stream; on a closed stream nothing is sent and no error is raised.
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
                    
				        isSent = m_compStreamsInterface.WriteBulkShim(byteBuffer, ref byteBufferLength);
				        if(!isSent)
				        {
					        throw new Exception("CompositeStreams.WriteBulk(): " + Address);
				        }

                        // Each successful write blocks the caller for half a second.
                        Thread.Sleep(500);

			}
		}
		
		public override void Flush()
		{
		}
		
		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			// Seeking changes nothing and always reports position 0.
			return 0;
		}
		
		public override void SetLength(long value)
		{
		}
	}
}

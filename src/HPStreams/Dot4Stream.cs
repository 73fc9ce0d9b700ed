namespace Com.HP.App.HPToolkit.HPStreams
{
    using System;
    using System.IO;

    /// <summary>
    /// Provides Dot4Stream I/O interface to communicate with HP printer are connected
    /// though Dot4 protocol
    /// 
	/// Extends System.IO.Stream class
     /// </summary>
    public class Dot4Stream : HPStream
    {
        private string _serviceName;
        private bool _didChannelOpen = false;

        public Dot4Stream(string address, int portNum, string serviceName, bool useStream)
            : base(address)
        {
            _serviceName = serviceName;

            // If the channel does not open, the constructor throws, so a constructed instance
            // always starts with an open channel.
            _didChannelOpen = Dot4StreamsInterface.OpenConnection(address, portNum, serviceName, useStream);
            if (!_didChannelOpen)
            {
                throw new Exception("Dot4Stream constructor, could not connect: " + Address);
            }
        }
        
        public override void Close()
        {
            if (_didChannelOpen)
            {
                // Cleared before the native close, so a later Close does not try the native close
                // again after a failure.
                _didChannelOpen = false;
                bool success = Dot4StreamsInterface.Close();
                // When the native close fails, the exception leaves before base.Close runs.
                if (!success)
                {
                    throw new Exception("Dot4Stream.Close(), could not close connection: " + Address);
                }
            }

            base.Close();
        }

        /// <value>
        /// This data source can be read.
        /// </value>
        public override bool CanRead
        {
            get { return true; }
        }
        /// <value>
        /// This data source can be written to.
        /// </value>
        public override bool CanWrite
        {
            get { return true; }
        }
        /// <value>
        /// <c>false</c> because this data source cannot be sought.
        /// </value>
        public override bool CanSeek
        {
            get { return false; }
        }
        /// <value>
        /// 0 because this data source can not be sought.
        /// </value>
        public override long Length
        {
            get { return 0; }
        }
        /// <value>
        /// 0 because this data source can not be sought.
        /// </value>
        public override long Position
        {
            get { return 0; }
            set 
            {
                // Because there is no way to open or access a readable Dot4 position, just return 0 
                // because this data source can not be sought.
                if (Position > 0) 
                { 
                    Position = value; 
                }
            }
        }
            
        /// <summary>
        /// Returns the byte as 0..255, or -1 when the channel is closed or nothing was read.
        /// </summary>
        public override int Read()
        {
            int val = -1;

            if (_didChannelOpen)
            {
                byte[] data = new byte[1];
                if (Read(data, 0, 1) > 0)
                {
                    val = data[0];
                }
            }

            return val;
        }

        /// <summary>
        /// Read from the channel into the given buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public override int Read(byte[] buffer)
        {
            // Returns 0 if the channel is closed and -1 if the native read fails; the
            // three-argument overload reports failure as 0 instead.
            ulong inBufSize = 0x0;   

            // make sure we have not closed the channel
            if (_didChannelOpen)
            {
                inBufSize = (ulong)buffer.Length;
                // inBufSize goes in as the buffer capacity and comes back as the number of bytes
                // read.
                bool success = Dot4StreamsInterface.Read(buffer, ref inBufSize);
                if (!success)
                {
                    return -1;
                }
            }
                    
            return (int)inBufSize;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ulong inBufSize = (ulong)count;

            // create a temp buffer, so we don't mess up anything
            byte[] newBuf = new byte[inBufSize];

            // make sure we have not closed the channel, and we are not
            //  requesting a zero length read
            if (_didChannelOpen && inBufSize != 0x0)
            {
                bool success = Dot4StreamsInterface.Read(newBuf, ref inBufSize);
                if (!success)
                {
                    // A failed read returns 0, which Stream callers take as end of data.
                    return 0;
                }

                // copy the data into the output buffer
                for (int i = 0; i < newBuf.Length; i++)
                {
                    buffer[i+offset] = newBuf[i];
                }
                  
                return (int)inBufSize;
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// The slice is copied into a zero-based array because the native call takes no offset.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // create a temp buffer, so we don't mess up anything
            byte[] newBuf = new byte[count];

            for (int i = 0; i < newBuf.Length; i++)
            {
                newBuf[i] = buffer[i + offset];
            }
  
            // make sure we have not closed the channel
            if (_didChannelOpen)
            {
                // Writing to a closed channel does nothing and raises no error.
                ulong bufSize = (ulong)count;
                bool success = Dot4StreamsInterface.Write(newBuf, ref bufSize);
                if (!success)
                {
                    throw new Exception("Dot4Stream.Write(): " + Address);
                }
            }   
        }
        /// <summary>
        /// Writes go straight to the native call, so there is nothing to flush here. A
        /// BufferedStream over this stream still needs its own Flush.
        /// </summary>
        public override void Flush() { }

        /// <summary>
        /// Because this class cannot be sought, this function doesn't do anything
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="origin"></param>
        /// <returns>always 0.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // Seek and SetLength do nothing because the channel has no position.
            return 0;
        }

        public override void SetLength(long value) { }

    }
}

/*
 * Hands out device bytes from a 2048-byte buffer that one bulk read refills only once it is
 * drained, so callers may ask for any length. Each refill checks again whether the UIO interface
 * is present and reads through it, else through Composite I/O.
 */
using System;
using HPStreams = Com.HP.App.HPToolkit.HPStreams;

namespace CompioWorkaround {

	public class ReadBuffer {

		private byte[] fByteBuffer = null;
		private ulong fByteCount = 0;
		private bool _UseUIO = false;

		public ReadBuffer() {
			fByteBuffer = new byte[2048];
			_UseUIO = HPStreams.UIOUSBCompStreamInterface.isPresent();
		}
		public bool BufferedRead(byte[] buffer, ref ulong length)
		{
			bool rc = true;

			if (fByteCount == 0) {
				ulong bytesRead = (ulong)fByteBuffer.Length;
				_UseUIO = HPStreams.UIOUSBCompStreamInterface.isPresent();
				if( _UseUIO ) {
					rc = HPStreams.UIOUSBCompStreamInterface.ReadBulk(fByteBuffer, ref bytesRead);
				} else {
					rc = HPStreams.USBCompStreamsInterface.ReadBulk(fByteBuffer, ref bytesRead);
				}
				// On a failed read the buffer stays empty and length is left unchanged.
				if( rc == true ) {
					fByteCount = bytesRead;
				}
			}
			if( rc == true ) {
				ulong copyCount = Math.Min(length, fByteCount);

				for( ulong j = 0; j < copyCount; j++ ) {
					buffer[j] = fByteBuffer[j];
				}
				// Left-over bytes move to the front so the next call starts at index 0; e.g. 2048
				// buffered and 100 asked: 100 copied, 1948 kept.
				ulong remainingBytes = fByteCount - copyCount;
				for( ulong j = 0; j < remainingBytes; j++ ) {
					fByteBuffer[ j ] = fByteBuffer[ j + copyCount ];
				}
				fByteCount = remainingBytes;
				length = copyCount;
			}
			
			return rc;
		}
	}
}

using System;
using System.IO;

namespace Com.HP.App.HPToolkit.HPStreams
{
	/// <summary>
	/// Base class of the device streams: a System.IO.Stream over a device channel at an address.
	/// </summary>
	public abstract class HPStream : Stream
	{
		private string _address;

		public HPStream(string address)
		{
			_address = address;
		}

		public string Address
		{
			get
			{
				return _address;
			}
		}

		public abstract int Read();

		public abstract int Read(byte[] buffer);
	}
}
